/*
 * Read-write interface pairing an unsigned license quantity with name, name code, asset and ID
 * strings.
 */
namespace LicenseManager.Model
{
  internal interface INameCodeInfo
  {
    uint LicenseQuantity { get; set; }
    string AssetID { get; set; }
    string IDs { get; set; }
    string Name { get; set; }
    string NameCode { get; set; }
  }
}
