/*
 * Names the licence flag files and folders use, the parsed form of a flag file name, and the
 * patterns read from the embedded ConfigurationProperties.xml. Folders lie within the User folder.
 */
namespace SOLNOTEC.License
{
    public static partial class SOLNOTECLicenseFiles
    {
        public const string cRegistrationFolder = "SOLNOTEC/Registration";
        public const string cLicensedFolder = "SOLNOTEC/Licensed";
        public const string cDebugFolder = "SOLNOTEC/Debug";
        public const string cFlagExt = "";   // flag files carry no extension
        public const string cEmptyKey = "NOKEY";
        public const string cBadKey = "BADKEY";
        public const string cFree = "FREE";
        public const string cSite = "SITE";
        public const string cBundlePrefix = "BUNDLE_";
        public const string cWild = "ALL";
        public const string cVersionPattern = @"<DriverVersion>\s*([^<\s]+)\s*</DriverVersion>";
        public const string cLicensePattern = @"<LicenseRequired>\s*([^<\s]*)\s*</LicenseRequired>";
        public const string cLicenseValue = "true";
        public const string cConfigProperties = ".ConfigurationProperties.xml";
    }

    public static class SOLNOTECLicensePaths
    {
        public static readonly string[] cBundles = { "Rako" };
        public const string cDevelopFolder = "SOLNOTEC";
        public const string cDevelopFile = "develop";
    }

    /// <summary>One flag file name split into its parts.</summary>
    public class SkuKey
    {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        public bool isEntry;
    }
}
