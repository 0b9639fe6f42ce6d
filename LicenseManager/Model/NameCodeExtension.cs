/*
 * Splits a name ending in a bracketed code into a plain name and code fields on any INameCodeInfo.
 * Slash-separated parts inside the brackets can also set the quantity, asset id and IDs.
 */
using System.Linq;

namespace LicenseManager.Model
{
    static class NameCodeExtension
    {
        static public void SetInfosFromNameWithCode(this INameCodeInfo _this, string nameWithCode)
        {
            string nameCode = string.Empty;
            string nameWithoutCode = string.Empty;
            uint count = 0;

            // A name without '[' is used whole as Name, and NameCode and the other fields are left
            // untouched.
            if (nameWithCode.Contains('['))
            {
                int lastIndexOfOpenBracket = nameWithCode.LastIndexOf('[');
                // The search finds the first ']' after the last '[', so "A [x] B [y]" takes the
                // code from "[y]" and removes only that part.
                int lastIndexOfCloseBracket = nameWithCode.IndexOf(']', lastIndexOfOpenBracket);
                // If the close bracket is missing
                if (-1 == lastIndexOfCloseBracket)
                {
                    // With no ']', the code runs from the last '[' to the end of the name, and
                    // Remove later drops that whole tail.
                    lastIndexOfCloseBracket = nameWithCode.Length - 1;
                }

                nameCode = nameWithCode.Substring(lastIndexOfOpenBracket, lastIndexOfCloseBracket - lastIndexOfOpenBracket + 1);

                nameCode = nameCode.Trim(new char[] { '[', ']' });

                if (nameCode.Contains('/'))
                {
                    string[] nameSplit = nameCode.Split(new char[] { '/' });

                    // Splitting "[ABC/5/z]" gives three parts, so NameCode becomes ABC and
                    // LicenseQuantity 5, and the third part is ignored. With any other count
                    // except four, NameCode keeps the whole text including its slashes.
                    if (nameSplit.Length == 3)
                    {
                        nameCode = nameSplit[0];
                        // A quantity that fails to parse leaves LicenseQuantity at its previous
                        // value.
                        if (uint.TryParse(nameSplit[1], out count))
                        { _this.LicenseQuantity = count; }
                    }

                    // For "Widget [ABC/A1/5/x,y]", NameCode is ABC, AssetID is A1, LicenseQuantity
                    // is 5, IDs is "x,y" and Name is "Widget".
                    if (nameSplit.Length == 4)
                    {
                        nameCode = nameSplit[0];
                        _this.AssetID = nameSplit[1];
                        if (uint.TryParse(nameSplit[2], out count))
                        { _this.LicenseQuantity = count; }
                        _this.IDs = nameSplit[3];
                        // The literal text "null" in the fourth part is stored as an empty string.
                        if (_this.IDs == "null")
                        { _this.IDs = string.Empty; }
                    }
                }

                nameWithoutCode = nameWithCode.Remove(lastIndexOfOpenBracket, lastIndexOfCloseBracket - lastIndexOfOpenBracket + 1);
                nameWithoutCode = nameWithoutCode.Trim();
                _this.Name = nameWithoutCode;
                _this.NameCode = nameCode;
                return;
            }

            _this.Name = nameWithCode;
        }
    }
}
