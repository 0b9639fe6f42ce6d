/*
 * Checks the local license containers on this machine against a release date given on the command
 * line and reports the outcome as a combined set of flags. Main sets up trace logging, parses the
 * arguments and calls CheckDongles. It optionally writes the flag names to a registry value, then
 * returns the flags as the process exit code. The container lists are built lazily by cached
 * static properties that share one CMMain instance, so the first access runs GetDongles and later
 * accesses reuse the same lists.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using LicenseManager.Model;
using LicenseManager.WIBU;

namespace LicenseChecker
{
    class Program
    {
        #region Properties

        /// <summary>
        /// Created and filled on the first read of LicenseManagerModel; every container list below
        /// is filtered from its CMContainers.
        /// </summary>
        private static CMMain licenseManagerModel;
        private static List<CMContainer> dongles;
        private static List<CMContainer> localDongles;
        private static List<CMContainer> networkDongles;
        private static List<CMContainer> activationCodes;

        private static CMMain LicenseManagerModel
        {
            get
            {
                if ( licenseManagerModel == null )
                {
                    licenseManagerModel = new CMMain();
                    licenseManagerModel.GetDongles();
                }
                return licenseManagerModel;
            }
        }

        private static List<CMContainer> Dongles
        {
            get
            {
                if ( dongles == null )
                {
                    // The filter compares exact runtime types, so a container whose type derives
                    // from CMDongle or CMSoftKey is not included.
                    dongles = LicenseManagerModel.CMContainers.Where( c => c.GetType() == typeof( LicenseManager.Model.CMDongle ) ||
                                                                           c.GetType() == typeof( LicenseManager.Model.CMSoftKey ) ).ToList();
                }
                return dongles;
            }
        }

        private static List<CMContainer> LocalDongles
        {
            get
            {
                if ( localDongles == null )
                {
                    localDongles = Dongles.Where( d => !d.IsRemote() ).ToList();
                    Trace.TraceInformation( "{0} local dongle(s) found", localDongles.Count );
                }
                return localDongles;
            }
        }

        private static List<CMContainer> NetworkDongles
        {
            get
            {
                if ( networkDongles == null )
                {
                    networkDongles = Dongles.Where( d => d.IsRemote() ).ToList();
                    Trace.TraceInformation( "{0} network dongle(s) found", networkDongles.Count );
                }
                return networkDongles;
            }
        }

        private static List<CMContainer> ActivationCodes
        {
            get
            {
                if ( activationCodes == null )
                {
                    bool isInternetAvailable;
                    // Only the returned bool is used and the out value is ignored. When the call
                    // returns false, activationCodes stays null, the getter returns null, and the
                    // next access tries again.
                    if ( OM_WIBU.IsInternetAvailable( out isInternetAvailable ) )
                    {
                        LicenseManagerModel.GetActivationCodesFromRegistry();
                        activationCodes = LicenseManagerModel.CMContainers.Where( c => c is CMActivationCode ).ToList();
                        Trace.TraceInformation( "{0} activation code(s) found", activationCodes.Count );
                    }
                }
                return activationCodes;
            }
        }

        /// <summary>
        /// Set from the first argument before CheckDongles runs and compared by calendar date only,
        /// without time of day, against each asset's maintenance period.
        /// </summary>
        private static DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Both registry properties stay empty unless at least three arguments are given, and Main
        /// then skips the registry write.
        /// </summary>
        private static string RC_RegistryKey { get; set; } = string.Empty;

        private static string RC_RegistryValue { get; set; } = string.Empty;

        #endregion

        #region "Methods"

        /// <summary>
        /// Only local containers are checked, and activation codes are included in the check.
        /// </summary>
        private static RC CheckDongles()
        {
            return CheckDongles( LocalDongles, true );
        }

        /// <summary>
        /// Flags are OR-ed together across all containers and assets, so one run can report both
        /// MAINTENANCE_EXPIRES and VALID_LICENSE_FOUND. Each dongle is loaded synchronously before
        /// its assets are read.
        /// </summary>
        private static RC CheckDongles( List<CMContainer> dongles, bool checkActivationCodes )
        {
            var rc = RC.DEFAULT;

            foreach ( var dongle in dongles )
            {
                // async methods block Main()
                ( dongle as CMDongle ).LoadDongleAsync().Wait();

                foreach ( var curAsset in dongle.Assets )
                {
                    Trace.TraceInformation( "Asset found: {0} {1}", curAsset.ProductCode, curAsset.Name );
                    Trace.TraceInformation( "Maintenance period: {0}", curAsset.MaintenancePeriod );
                    Trace.TraceInformation( "Expires: {0}", curAsset.ExpirationDate );
                    
                    // Strictly greater, so equal dates count as valid. With release date
                    // 2020-06-01, a maintenance period ending 2020-05-31 adds MAINTENANCE_EXPIRES,
                    // while one ending 2020-06-01 adds VALID_LICENSE_FOUND.
                    if ( ReleaseDate.Date > curAsset.MaintenancePeriod.Date )
                    {
                        rc |= RC.MAINTENANCE_EXPIRES;
                    }
                    else
                    {
                        rc |= RC.VALID_LICENSE_FOUND;
                    }
                }

                // Reading ActivationCodes may trigger the registry read and the internet check on
                // its first use.
                if ( checkActivationCodes && ActivationCodes != null )
                {
                    // Activation codes are scanned unless all three activation-related flags were
                    // already set by an earlier container.
                    if ( ( rc & RC.RETURN_REQUIRED ) == 0
                        || ( rc & RC.ACTIVATION_AVAILABLE ) == 0
                        || ( rc & RC.UPDATE_AVAILABLE ) == 0 )
                    {
                        foreach ( var ac in ActivationCodes )
                        {
                            if ( !ac.IsLoaded )
                            {
                                // async methods block Main()
                                ( ac as CMActivationCode ).LoadActivationCodeAsync().Wait();
                            }

                            // check whether the activation code is activated to the corresponding dongle
                            // or whether the dongle corresponds to one of the firm codes
                            if ( ac.Assets.Any( a => ( dongle as CMDongle ).SelectFirmCode( a.FirmCodes ) > 0 && a.MustBeReturned && a.ActivatedTo == dongle.InternalName ) )
                            {
                                rc |= RC.RETURN_REQUIRED;
                            }
                            if ( ac.Assets.Any( a => ( dongle as CMDongle ).SelectFirmCode( a.FirmCodes ) > 0 && a.CanUpdate && a.ActivatedTo == dongle.InternalName ) )
                            {
                                rc |= RC.UPDATE_AVAILABLE;
                            }
                            // An asset counts as activatable when it can be activated and either
                            // cannot be updated or is activated to a different container than this
                            // one.
                            if ( ac.Assets.Any( a => ( dongle as CMDongle ).SelectFirmCode( a.FirmCodes ) > 0 && a.CanActivate && ( !a.CanUpdate || ( a.CanUpdate && a.ActivatedTo != dongle.InternalName ) ) ) )
                            {
                                rc |= RC.ACTIVATION_AVAILABLE;
                            }

                            // Once all three flags are set, further activation codes cannot change
                            // the result, so the loop stops early.
                            if ( ( rc & RC.RETURN_REQUIRED ) != 0
                                && ( rc & RC.ACTIVATION_AVAILABLE ) != 0
                                && ( rc & RC.UPDATE_AVAILABLE ) != 0 )
                            {
                                break;
                            }
                        }
                    }
                }

                // The same condition also ends the scan over the remaining containers.
                if ( ( rc & RC.RETURN_REQUIRED ) != 0
                    && ( rc & RC.ACTIVATION_AVAILABLE ) != 0
                    && ( rc & RC.UPDATE_AVAILABLE ) != 0 )
                {
                    break;
                }
            }

            // rc is still zero only when no asset was examined at all. An empty container list
            // gives NO_DONGLE_FOUND, and containers without any assets give NO_LICENSE_FOUND.
            if ( rc == RC.DEFAULT )
            {
                rc = ( dongles.Count > 0 ) ? RC.NO_LICENSE_FOUND : RC.NO_DONGLE_FOUND;
            }

            return rc;
        }

        /// <summary>
        /// Joins the names of all enum members whose bits are set in rc, in the order of their
        /// values. DEFAULT never appears because masking with zero is always zero. For example,
        /// 2560 becomes "VALID_LICENSE_FOUND,UPDATE_AVAILABLE", and 0 becomes an empty string.
        /// </summary>
        private static string RCtoString( RC rc )
        {
            var retVal = string.Empty;
            foreach ( RC curRC in Enum.GetValues( typeof( RC ) ) )
            {
                if ( ( rc & curRC ) != 0 )
                {
                    if ( retVal.Length > 0 ) retVal += ",";
                    retVal += Enum.GetName( typeof( RC ), curRC );
                }
            }
            return retVal;
        }

        #endregion

        private static int Main( string[] args )
        {
            // Starts as FAILURE, so a run with no arguments exits with 1.
            var rc = RC.FAILURE;

            try
            {
                // prepare logging
                var thisAssembly = Assembly.GetExecutingAssembly().GetName();
                // File.Create overwrites any log left by an earlier run, and the file is named
                // after the assembly in the temp folder.
                var logFile = System.IO.File.Create( Path.Combine( Path.GetTempPath(), thisAssembly.Name + @".txt" ) );
                Trace.Listeners.Add( new TextWriterTraceListener( logFile ) );
                Trace.Listeners.Add( new ConsoleTraceListener() );

                Trace.TraceInformation( thisAssembly.Name + @" (" + thisAssembly.Version.ToString() + @")" );

                // check arguments
                if ( args.Count() > 0 )
                {
                    // DateTime.Parse uses the current culture. A date it cannot parse throws,
                    // which the catch block turns into FAILURE.
                    ReleaseDate = DateTime.Parse( args[0] );
                    Trace.TraceInformation( "Release date: {0}", ReleaseDate.ToString( @"dd.MM.yyyy" ) );

                    // The registry target needs both the second and third arguments, so with
                    // exactly two arguments the second one is ignored.
                    if ( args.Count() > 2 )
                    {
                        RC_RegistryKey = args[1];
                        RC_RegistryValue = args[2];
                        Trace.TraceInformation( "Registry key: {0}", RC_RegistryKey );
                        Trace.TraceInformation( "Registry value: {0}", RC_RegistryValue );
                    }

                    rc = CheckDongles();

                    // write return code to registry
                    if ( !string.IsNullOrEmpty( RC_RegistryKey ) && !string.IsNullOrEmpty( RC_RegistryValue ) )
                    {
                        string rcString = RCtoString( rc );
                        // Registry.SetValue expects the key name to start with a valid root such
                        // as HKEY_LOCAL_MACHINE. If it throws, the flags computed above are
                        // replaced by FAILURE.
                        Registry.SetValue( RC_RegistryKey, RC_RegistryValue, rcString );
                    }
                }
                else
                {
                    Trace.TraceError( "Release date not specified." );
                }
            }
            catch ( Exception e )
            {
                Trace.TraceError( e.Message );
                // Overrides any flags that were collected before the exception.
                rc = RC.FAILURE;
            }
            finally
            {
                // write log
                var rcString = RCtoString( rc );
                Trace.TraceInformation( "RC: {0} ({1})", (UInt32)rc, rcString );
                // Flushing makes the text listener write buffered output to the log file before
                // the process exits.
                Trace.Flush();
            }

            // The exit code is the raw flag value. For example, VALID_LICENSE_FOUND |
            // UPDATE_AVAILABLE gives 512 + 2048 = 2560.
            return (int)rc;
        }

        /// <summary>
        /// The low bits mark error outcomes and the bits from 256 upward mark findings. Any
        /// combination can be returned, except that FAILURE is always set alone.
        /// </summary>
        [Flags]
        private enum RC : UInt32
        {
            DEFAULT = 0,
            FAILURE = 1,  //      0000 0000 0000 0001
            NO_DONGLE_FOUND = 2,  // 0000 0000 0000 0010
            NO_LICENSE_FOUND = 4,  // 0000 0000 0000 0100
            MAINTENANCE_EXPIRES = 256,                   // 0000 0001 0000 0000
            VALID_LICENSE_FOUND = 512,                   // 0000 0010 0000 0000
            RETURN_REQUIRED = 1024,                   // 0000 0100 0000 0000
            UPDATE_AVAILABLE = 2048,                   // 0000 1000 0000 0000
            ACTIVATION_AVAILABLE = 4096,                   // 0001 0000 0000 0000
        }
    }
}
