/*
 * Manages licence flag files, whose names rather than contents carry the data. A name joins its
 * parts with '~': key and SKU, then optional ID, version and bundle. The builders clean each part
 * first: fileKey, fileId and fileVersion cut input down to fixed character sets and lengths. parse
 * splits a name back into a SkuKey. File operations go through SOLNOTECFile and report failures
 * through onException instead of throwing, returning empty or false results. The class also reads
 * the driver version and licenseRequired setting from the assembly's embedded
 * ConfigurationProperties.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// SOLNOTECLicenseFiles names, lists, clears, and parses the licence
    /// flag files kept in its flag folders.
    /// </summary>
    public static partial class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// Optional hooks shared by every method here: onConsole traces calls and onException
        /// receives caught failures.
        /// </summary>
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        /// <summary>
        /// Creates the folders
        /// </summary>
        public static void ensureDirs()
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("ensureDirs()");

            try
            {
                // All three folders share one try, so an exception on one skips the folders after
                // it.
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicenseFiles.cRegistrationFolder);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicenseFiles.cLicensedFolder);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicenseFiles.cDebugFolder);
            }
            catch (Exception e)
            {
                SOLNOTECLicenseFiles.onException?.Invoke("ensureDirs()", e);
            }
        }

        /// <summary>
        /// Deletes every flag file in a folder
        /// </summary>
        /// <param name="folder">Folder within \User</param>
        public static void clearFolder(string folder)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("clearFolder() " + folder);

            try
            {
                // Only files with the flag extension are removed. delete catches its own failures,
                // so one file that cannot be deleted does not stop the rest.
                foreach (string flag in SOLNOTECFile.List(folder, SOLNOTECLicenseFiles.cFlagExt))
                {
                    SOLNOTECLicenseFiles.delete(folder, flag);
                }
            }
            catch (Exception e)
            {
                SOLNOTECLicenseFiles.onException?.Invoke(@"clearFolder()", e);
            }
        }

        /// <summary>
        /// Name of an entry file
        /// </summary>
        /// <param name="sku">SKU</param>
        /// <param name="key">License key, blank for freeware and development</param>
        /// <param name="id">Environment Override ID, blank for any</param>
        /// <param name="version">Version the licence was issued for, blank for any</param>
        /// <param name="bundle">Bundle the SKU is fulfilled by, blank where none</param>
        /// <returns>File name</returns>
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("entryName() " + sku + " " + id + " " + version + " " + bundle);

            // The key is cleaned first, so a blank key becomes the empty-key sentinel and a
            // malformed one the bad-key sentinel, and the name stays parseable.
            return SOLNOTECLicenseFiles.BuildName(SOLNOTECLicenseFiles.fileKey(key), sku, id, version, bundle);
        }

        /// <summary>
        /// Builds an entry file name from already cleaned parts
        /// </summary>
        /// <param name="key">Cleaned key</param>
        /// <param name="sku">SKU</param>
        /// <param name="id">ID</param>
        /// <param name="version">Version</param>
        /// <param name="bundle">Bundle</param>
        /// <returns>File name</returns>
        private static string BuildName(string key, string sku, string id, string version, string bundle)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("BuildName() " + sku + " " + id + " " + version + " " + bundle);

            // Key and SKU are always present, giving at least the two fields parse needs to treat
            // a name as an entry.
            string cmc = string.Format("{0}~{1}", key, sku);
            string cmd = SOLNOTECLicenseFiles.fileId(id);
            string cme = SOLNOTECLicenseFiles.fileVersion(version);
            // A bundle that is not in the known list is dropped instead of written.
            string cmf = SOLNOTECLicenseFiles.isBundle(bundle) ? bundle : string.Empty;

            // Trailing empty parts are left off, but inner ones are kept so each part holds its
            // position. Key 'AB12', SKU 'X', no ID and version '1.2' give 'AB12~X~~1.2'.
            if (cmf != string.Empty)
            {
                return cmc + '~' + cmd + '~' + cme + '~' + cmf;
            }

            if (cme != string.Empty)
            {
                return cmc + '~' + cmd + '~' + cme;
            }

            if (cmd != string.Empty)
            {
                return cmc + '~' + cmd;
            }

            return cmc;
        }

        /// <summary>
        /// Cleans a version to the characters it may keep
        /// </summary>
        /// <param name="version">Version</param>
        /// <returns>Version with only digits and dots, up to 16 characters</returns>
        public static string fileVersion(string version)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("fileVersion()");

            string coc = string.Empty;

            // Null is treated as blank, and trimming happens before filtering.
            string cod = (version ?? string.Empty).Trim();

            for (int coe = 0; coe < cod.Length; coe++)
            {
                char cof = cod[coe];

                // Checked before appending, so at most 16 characters are kept; 'v1.2.3 beta' gives
                // '1.2.3'.
                if (coc.Length == 16)
                {
                    break;
                }

                if ((cof == '.') || ((cof >= '0') && (cof <= '9')))
                {
                    coc += cof.ToString();
                }
            }

            return coc;
        }

        /// <summary>
        /// Cleans an Environment Override ID to the characters it may keep
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>ID with only digits and letters, up to 32 characters</returns>
        public static string fileId(string id)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("fileId()");

            string coc = string.Empty;

            string cod = (id ?? string.Empty).Trim();

            for (int coe = 0; coe < cod.Length; coe++)
            {
                char cof = cod[coe];

                // Checked before appending, so at most 32 characters are kept.
                if (coc.Length == 32)
                {
                    break;
                }

                // Only ASCII letters and digits pass, so 'ab-12 cd' gives 'ab12cd'; case is kept,
                // unlike the key.
                if (((cof >= '0') && (cof <= '9')) || ((cof >= 'A') && (cof <= 'Z')) || ((cof >= 'a') && (cof <= 'z')))
                {
                    coc += cof.ToString();
                }
            }

            return coc;
        }

        /// <summary>
        /// Cleans a license key to the only form it is stored as
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Key, upper case with no hyphen removed, or a sentinel</returns>
        public static string fileKey(string key)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("fileKey()");

            // Upper-casing happens before the checks, so lower-case hex is accepted and ' ab-12 '
            // gives 'AB-12'.
            string cmc = (key ?? string.Empty).Trim().ToUpper();

            // Blank and invalid keys map to different sentinels, so parse can tell a keyless
            // entry, which it reports with an empty key, from a rejected one.
            if (cmc == string.Empty)
            {
                return SOLNOTECLicenseFiles.cEmptyKey;
            }

            // A key longer than 64 characters is rejected before the character scan.
            if (cmc.Length > 64)
            {
                return SOLNOTECLicenseFiles.cBadKey;
            }

            foreach (char cdd in cmc)
            {
                // Only hyphens, digits and A to F pass; one 'G' anywhere makes the whole key the
                // bad-key sentinel.
                if ((cdd != '-') && ((cdd < '0') || (cdd > '9')) && ((cdd < 'A') || (cdd > 'F')))
                {
                    return SOLNOTECLicenseFiles.cBadKey;
                }
            }

            return cmc;
        }

        /// <summary>
        /// Name of a freeware entry
        /// </summary>
        /// <param name="sku">SKU</param>
        /// <param name="id">Environment Override ID, blank for any</param>
        /// <param name="version">Version the licence was issued for, blank for any</param>
        /// <returns>File name</returns>
        public static string freeName(string sku, string id = "", string version = "")
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("freeName() " + sku + " " + id + " " + version);

            // The free marker goes to BuildName as the key directly, not through fileKey, and no
            // bundle is ever attached.
            return SOLNOTECLicenseFiles.BuildName(SOLNOTECLicenseFiles.cFree, sku, id, version, string.Empty);
        }

        /// <summary>
        /// Whether an entry flags unrestricted freeware use
        /// </summary>
        /// <param name="sk">Parsed entry</param>
        /// <returns>True for the sentinel key</returns>
        public static bool isFree(SkuKey sk)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("isFree() " + sk.sku);

            // Both tests are needed: a non-entry name always has a blank key, and the comparison
            // is exact and case-sensitive.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicenseFiles.cFree, StringComparison.Ordinal);
        }

        /// <summary>
        /// Name of a site entry
        /// </summary>
        /// <param name="key">Key, blank for an unlicensed trial</param>
        /// <returns>File name</returns>
        public static string siteName(string key)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("siteName()");

            // A site entry is an ordinary entry whose SKU is the site constant, with no ID,
            // version or bundle, so its name is the cleaned key, '~' and the site SKU.
            return SOLNOTECLicenseFiles.entryName(SOLNOTECLicenseFiles.cSite, key, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Whether a name is a known bundle
        /// </summary>
        /// <param name="bundle">Name</param>
        /// <returns>True for a known bundle</returns>
        public static bool isBundle(string bundle)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("isBundle() " + bundle);

            // Exact, case-sensitive match against the known bundle list; null or empty is never a
            // bundle.
            return (!string.IsNullOrEmpty(bundle)) && (Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0);
        }

        /// <summary>
        /// SKU fulfilled by a bundle
        /// </summary>
        /// <param name="bundle">Bundle</param>
        /// <returns>SKU, blank where the bundle is unknown</returns>
        public static string bundleSku(string bundle)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("bundleSku() " + bundle);

            if (!SOLNOTECLicenseFiles.isBundle(bundle))
            {
                return string.Empty;
            }

            // A bundle's SKU is the bundle prefix followed by the bundle name; bundleOfSku
            // reverses this.
            return SOLNOTECLicenseFiles.cBundlePrefix + bundle;
        }

        /// <summary>
        /// Bundle a SKU belongs to
        /// </summary>
        /// <param name="sku">SKU</param>
        /// <returns>Bundle name, blank where the SKU belongs to none</returns>
        public static string bundleOfSku(string sku)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("bundleOfSku() " + sku);

            // Rebuilds each known bundle's SKU and compares exactly, so only SKUs in the form
            // bundleSku produces map back.
            foreach (string bundle in SOLNOTECLicensePaths.cBundles)
            {
                if (string.Equals(sku, SOLNOTECLicenseFiles.cBundlePrefix + bundle, StringComparison.Ordinal))
                {
                    return bundle;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Name of a bundle entry
        /// </summary>
        /// <param name="bundle">Bundle</param>
        /// <param name="key">Key</param>
        /// <returns>File name</returns>
        public static string bundleName(string bundle, string key)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("bundleName() " + bundle);

            // An unknown bundle gives an empty SKU here, so the name becomes the cleaned key
            // followed by a lone '~'.
            return SOLNOTECLicenseFiles.entryName(SOLNOTECLicenseFiles.bundleSku(bundle), key, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Writes a flag file, where it is not already there
        /// </summary>
        /// <param name="folder">Folder within \User</param>
        /// <param name="name">File name</param>
        public static void writeFlag(string folder, string name)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("writeFlag() " + folder + " " + name);

            SOLNOTECLicenseFiles.WriteIfMissing(folder, name);
        }

        /// <summary>
        /// Writes a flag file, where it is not already there
        /// </summary>
        /// <param name="folder">Folder within \User</param>
        /// <param name="name">File name</param>
        private static void WriteIfMissing(string folder, string name)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("WriteIfMissing() " + folder + " " + name);

            try
            {
                // An existing file is left untouched, so writing the same flag twice neither fails
                // nor rewrites it.
                if (SOLNOTECFile.Exists(folder, name))
                {
                    return;
                }

                // The content is empty; the name carries all the information.
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception e)
            {
                // Reported under writeFlag(), the public entry point.
                SOLNOTECLicenseFiles.onException?.Invoke("writeFlag()", e);
            }
        }

        /// <summary>
        /// Deletes a flag file
        /// </summary>
        /// <param name="folder">Folder within \User</param>
        /// <param name="name">File name</param>
        public static void delete(string folder, string name)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("delete() " + folder + " " + name);

            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception e)
            {
                SOLNOTECLicenseFiles.onException?.Invoke(@"delete()", e);
            }
        }

        /// <summary>
        /// Parses a flag file name
        /// </summary>
        /// <param name="name">File name</param>
        /// <returns>SkuKey</returns>
        public static SkuKey parse(string name)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("parse() " + name);

            // Null becomes blank; splitting 'AB12~X~~1.2' gives four fields.
            string[] cif = (name ?? string.Empty).Split(new[] { '~' });

            // Two to five fields make an entry. One field, or more than five, does not, and then
            // the whole name comes back as the SKU with every other part blank.
            bool cig = (cif.Length >= 2) && (cif.Length <= 5);

            // The empty-key sentinel reads back as an empty key, while the bad-key sentinel and
            // the free marker stay as written. 'AB12~X~~1.2' parses to key 'AB12', SKU 'X', a
            // blank ID, version '1.2' and a blank bundle.
            return new SkuKey
            {
                sku = cig ? cif[1] : name ?? string.Empty,

                key = cig && (cif[0] != SOLNOTECLicenseFiles.cEmptyKey) ? cif[0] : string.Empty,
                id = cig && (cif.Length >= 3) ? cif[2] : string.Empty,
                version = cig && (cif.Length >= 4) ? cif[3] : string.Empty,
                bundle = cig && (cif.Length == 5) ? cif[4] : string.Empty,

                isEntry = cig
            };
        }

        /// <summary>
        /// Parses every flag file in a folder
        /// </summary>
        /// <param name="folder">Folder within \User</param>
        /// <returns>SkuKey list</returns>
        public static List<SkuKey> list(string folder)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("list() " + folder);

            List<SkuKey> cih = new List<SkuKey>();

            try
            {
                // A failure while listing ends the loop but keeps the entries parsed so far.
                foreach (string name in SOLNOTECFile.List(folder, SOLNOTECLicenseFiles.cFlagExt))
                {
                    cih.Add(SOLNOTECLicenseFiles.parse(name));
                }
            }
            catch (Exception e)
            {
                SOLNOTECLicenseFiles.onException?.Invoke(@"list()", e);
            }

            return cih;
        }

        /// <summary>
        /// Reads the version of a driver from its ConfigurationProperties.xml
        /// </summary>
        /// <param name="assembly">Assembly</param>
        /// <returns>Driver version, blank where it is not found</returns>
        public static string driverVersion(Assembly assembly)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("driverVersion()");

            // An assembly without the resource gives blank text, so the match fails and a blank
            // version comes back; the version is capture group 1 of cVersionPattern.
            Match match = Regex.Match(SOLNOTECLicenseFiles.ReadConfigProperties(assembly), SOLNOTECLicenseFiles.cVersionPattern);

            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Reads licenseRequired from a driver's ConfigurationProperties.xml
        /// </summary>
        /// <param name="assembly">Assembly</param>
        /// <returns>True where the driver may demand a key, null where the flag is absent</returns>
        public static bool? licenseRequired(Assembly assembly)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("licenseRequired()");

            // Three results: null when the setting is absent, true when its value equals
            // cLicenseValue ignoring case, and false for any other value.
            Match match = Regex.Match(SOLNOTECLicenseFiles.ReadConfigProperties(assembly), SOLNOTECLicenseFiles.cLicensePattern, RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return null;
            }

            return string.Equals(match.Groups[1].Value, SOLNOTECLicenseFiles.cLicenseValue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the embedded ConfigurationProperties.xml of an assembly
        /// </summary>
        /// <param name="assembly">Assembly</param>
        /// <returns>The file's text, blank where it is not found</returns>
        private static string ReadConfigProperties(Assembly assembly)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("ReadConfigProperties()");

            try
            {
                // Matched by ending, ignoring case, against the assembly name followed by
                // cConfigProperties, so any prefix in front of the resource name is allowed.
                string coi = assembly.GetName().Name + SOLNOTECLicenseFiles.cConfigProperties;

                foreach (string coj in assembly.GetManifestResourceNames())
                {
                    if (coj.EndsWith(coi, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first matching resource is read; the stream and the reader are
                        // both disposed on return.
                        using (Stream stream = assembly.GetManifestResourceStream(coj))
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure leaves the result blank, the same as a missing resource.
                SOLNOTECLicenseFiles.onException?.Invoke("ReadConfigProperties()", e);
            }

            return string.Empty;
        }

        /// <summary>
        /// Whether the development flag file is present
        /// </summary>
        /// <returns>True where the development flag file exists</returns>
        public static bool isDevelopment()
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("isDevelopment()");

            try
            {
                // A failed check counts as no development flag.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cDevelopFolder, SOLNOTECLicensePaths.cDevelopFile);
            }
            catch (Exception e)
            {
                SOLNOTECLicenseFiles.onException?.Invoke("isDevelopment()", e);
            }

            return false;
        }

        /// <summary>
        /// Whether a flag file is in a folder, exactly named or wild
        /// </summary>
        /// <param name="folder">Folder within \User</param>
        /// <param name="sku">SKU</param>
        /// <returns>True for an exact or wild match</returns>
        public static bool flagExists(string folder, string sku)
        {
            SOLNOTECLicenseFiles.onConsole?.Invoke("flagExists() " + folder + " " + sku);

            try
            {
                // A wild-named file in the folder satisfies every SKU; the exact name is checked
                // first.
                return SOLNOTECFile.Exists(folder, sku) || SOLNOTECFile.Exists(folder, SOLNOTECLicenseFiles.cWild);
            }
            catch (Exception e)
            {
                // An error gives false instead of throwing.
                SOLNOTECLicenseFiles.onException?.Invoke(@"flagExists()", e);
            }

            return false;
        }
    }
}
