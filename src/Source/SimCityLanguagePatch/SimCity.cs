/*
 * Holds the state for one patch run and drives it: the constructor reads the installed locale and
 * install folder from the registry and the newest build number from the update server's manifest.
 * Choosing a language in the locale menu starts an asynchronous download of that locale's 7z
 * archive, named from the build number. The completion handler extracts it into the working
 * directory and calls LocalePatch, which copies resources of one type from the extracted package
 * into the installed locale package, matched by instance, and saves it in place. Fields set in
 * earlier steps (buildversion, save_Path, new_locale) are read by the later handlers.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using SevenZip;
using Microsoft.Win32;
using System.Collections.Generic;
using s3pi.Interfaces;
using s3pi.Package;
using s3pi.WrapperDealer;

namespace SimCityLanguagePatch
{
    class SimCity
    {
        // Variables

        private String current_locale;
        /// <summary>
        /// Set from the menu choice: first the four-letter code, then its lowercase form, which
        /// LocalePatch turns into a folder name.
        /// </summary>
        public String new_locale;
        public String update_server = "update.prod.simcity.com";
        /// <summary>
        /// Read from the registry; paths are appended to it with no separator, so it is expected to
        /// end in one.
        /// </summary>
        private String install_dir;
        public String current_dir;
        /// <summary>
        /// Largest build number found in the manifest, used in the download file name; stays null
        /// if the manifest came back empty.
        /// </summary>
        public String buildversion;
        public bool file_downloaded = false;
        public string file_Target_Download;
        public string save_Path;
        private IPackage p;
        /// <summary>
        /// Entries of the installed package selected by FindJSON, filled in LocalePatch.
        /// </summary>
        public List<IResourceIndexEntry> entries;
        private IPackage new_locale_pkg;
        
        // Methods

        public SimCity()
        {
            // Captured at start; UnpackDlls wrote the libraries here, and the download, extraction
            // and new locale package all use this folder.
            current_dir = Directory.GetCurrentDirectory();

            try { GetRegistry(); }
            catch (Exception) 
            { 
                Console.WriteLine("Error in getting registry information.");
                Console.ReadLine();
                throw; 
            }

            try{GetVersion();}
            catch (Exception)
            {
                Console.WriteLine("Error in getting version information.");
                Console.ReadLine();
                throw;
            }
        }

        public void GetRegistry()
        {
            // A missing value makes GetValue return the null default, and ToString on it throws,
            // which the constructor reports as a registry error.
            current_locale = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + @"SOFTWARE\" + @"Maxis\" + @"SimCity", "Locale", null).ToString();
            install_dir = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + @"SOFTWARE\" + @"Maxis\" + @"SimCity", "Install Dir", null).ToString();
        }

        public void GetVersion()
        {
            GetVersionWeb();
        }

        public void GetVersionWeb()
        {
            String update_manifest_string;
            
            using (WebClient wc = new WebClient())
            {
                GameClientHeaders(wc);
                update_manifest_string = wc.DownloadString(string.Format("http://{0}/{1}", update_server, "game_scripts_manifest.html"));
            }

            if (update_manifest_string != String.Empty && update_manifest_string != null)
            {
                // Collects the nine-digit numbers that follow Locale plus four capital letters,
                // e.g. LocaleENUS_123456789 and LocaleDEDE_123456790 give "123456789" and
                // "123456790".
                var manifest_buildnumber = Regex.Matches(update_manifest_string, @"Locale[A-Z]{4}_(\d{9})")
                        .Cast<Match>()
                        .Select(m => m.Groups[1].Value)
                        .ToArray();

                // Nine digits always fit in Int32; the maximum, 123456790 in the example, becomes
                // buildversion, and with no matches Max throws on the empty array.
                var manifest_buildnumber_ = manifest_buildnumber.Select(x => Int32.Parse(x)).ToArray();
                buildversion = manifest_buildnumber_.Max().ToString();
            }
        }

        public void GameClientHeaders(WebClient wc)
        {
            // Added to both the manifest and the archive requests so they carry the game client's
            // User-Agent.
            wc.Headers.Add(HttpRequestHeader.UserAgent, "Simcity-Game/10.3.4.0");
        }

        /// <summary>
        /// Shows the language menu: each choice starts a download of that locale and q exits the
        /// process. Keys are digits or lowercase letters and are matched exactly.
        /// </summary>
        public void menu_LocaleSelector()
        {
            List<MenuItem> list = new List<MenuItem>();

            MenuItem option1 = new MenuItem("(1) CSCZ (Czech)", () => DownloadLocale("CSCZ"), '1');
            MenuItem option2 = new MenuItem("(2) NONO (Norsk)", () => DownloadLocale("NONO"), '2');
            MenuItem option3 = new MenuItem("(3) ENUS (English)", () => DownloadLocale("ENUS"), '3');
            MenuItem option4 = new MenuItem("(4) DEDE (Deutsch)", () => DownloadLocale("DEDE"), '4');
            MenuItem option5 = new MenuItem("(5) DADK (Danish)", () => DownloadLocale("DADK"), '5');
            MenuItem option6 = new MenuItem("(6) ESES (Espanol)", () => DownloadLocale("ESES"), '6');
            MenuItem option7 = new MenuItem("(7) FRFR (Francais)", () => DownloadLocale("FRFR"), '7');
            MenuItem option8 = new MenuItem("(8) FIFI (Suomi)", () => DownloadLocale("FIFI"), '8');
            MenuItem option9 = new MenuItem("(9) HUHU (Magyar)", () => DownloadLocale("HUHU"), '9');
            MenuItem option10 = new MenuItem("(I) ITIT (Italiano)", () => DownloadLocale("ITIT"), 'i');
            MenuItem option11 = new MenuItem("(J) JAJP (Japanese)", () => DownloadLocale("JAJP"), 'j');
            MenuItem option12 = new MenuItem("(N) NLNL (Nederland)", () => DownloadLocale("NLNL"), 'n');
            MenuItem option13 = new MenuItem("(P) PLPL (Polska)", () => DownloadLocale("PLPL"), 'p');
            MenuItem option14 = new MenuItem("(B) PTBR (Português)", () => DownloadLocale("PTBR"), 'b');
            MenuItem option15 = new MenuItem("(R) RURU (Russian)", () => DownloadLocale("RURU"), 'r');
            MenuItem option16 = new MenuItem("(S) SVSE (Svenska)", () => DownloadLocale("SVSE"), 's');
            MenuItem option17 = new MenuItem("(Z) ZHTW (Chinese)", () => DownloadLocale("ZHTW"), 'z');
            MenuItem option18 = new MenuItem("(Q) Quit", Program.quit, 'q');


            list.Add(option1);
            list.Add(option2);
            list.Add(option3);
            list.Add(option4);
            list.Add(option5);
            list.Add(option6);
            list.Add(option7);
            list.Add(option8);
            list.Add(option9);
            list.Add(option10);
            list.Add(option11);
            list.Add(option12);
            list.Add(option13);
            list.Add(option14);
            list.Add(option15);
            list.Add(option16);
            list.Add(option17);
            list.Add(option18);

            new MenuBuilder(list, "<SC2013>Locale Patcher 0.1.4 by vallevia", false, 35, 35);
        }

        /// <summary>
        /// Predicate for FindAll: selects resources whose type equals the fixed id parsed from the
        /// hex string; that comparison alone decides the match.
        /// </summary>
        private bool FindJSON(IResourceIndexEntry entry)
        {
            if (entry.ResourceType == Convert.ToUInt32("0x0A98EAF0", 16))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the given flags, e.g. ReadOnly | Archive with ReadOnly removed leaves Archive.
        /// </summary>
        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// Needs new_locale in a form such as cscz, the extracted package at
        /// current_dir\Locale\cs-cz\Data.package, and current_locale and install_dir from the
        /// constructor. Each failure prints a message and rethrows; on success the installed
        /// package is overwritten and true is returned.
        /// </summary>
        public bool LocalePatch(String locale)
        {
            try
            {
                // Inserts a dash after two characters, e.g. cscz becomes cs-cz; input shorter than
                // four characters throws here.
                locale = locale.Substring(0, 2) + "-" + locale.Substring(2, 2);
            }
            catch (Exception) 
            {
                Console.WriteLine("Error in locale substring.");
                Console.ReadLine();
                throw;
            }

            String new_locale_path = string.Format(@"{0}\Locale\{1}\Data.package", current_dir, locale);

            try
            {
                new_locale_pkg = s3pi.Package.Package.OpenPackage(0, new_locale_path);
                new_locale_pkg.FindAll(FindJSON);
            }
            catch (Exception) 
            {
                Console.WriteLine("Error in opening new locale .package");
                Console.ReadLine();
                throw;
            }

            // Installed package path, e.g. registry locale en_US under an install dir ending in a
            // backslash gives <install dir>SimCityData\Locale\en-us\Data.package.
            String orig_locale_path = string.Format(@"{0}SimCityData\Locale\{1}\Data.package", install_dir, current_locale.ToLower().Replace("_","-"));

            try
            {
                FileAttributes attributes = File.GetAttributes(orig_locale_path);

                // The flag is cleared so the package can be saved in place further down.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attributes = RemoveAttribute(attributes, FileAttributes.ReadOnly);
                    File.SetAttributes(orig_locale_path, attributes);
                    Console.WriteLine("The {0} file is no longer RO.", orig_locale_path);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Error in removing read-only flag - run as Administrator perhaps?");
                throw;
            }


            try
            {
                // Load orignal package & find our JSON
                p = s3pi.Package.Package.OpenPackage(0, orig_locale_path, true);
                // The installed package is opened with the extra true argument, unlike the new
                // locale package, because it is the one saved back in place; only entries passing
                // FindJSON are patched.
                entries = p.FindAll(FindJSON);
            }
            catch (Exception)
            {
                Console.WriteLine("Error in loading original locale .package");
                Console.ReadLine();
                throw;
            }

            try
            {
                foreach (var entry in entries)
                {
                    // Pairs each installed entry with the first new-package entry that has the
                    // same instance id; installed entries with no partner are left unchanged.
                    var res_entry = new_locale_pkg.Find(x => x.Instance == entry.Instance);
                    if (res_entry != null)
                    {
                        // Wraps the new package's resource data so it can replace the matching
                        // entry's content in the installed package.
                        var res_new = WrapperDealer.GetResource(0, new_locale_pkg, res_entry);
                        p.ReplaceResource(entry, res_new);
                    }   
                }
            }
            catch (Exception) 
            {
                Console.WriteLine("Error in enumerating/patching locale resources.");
                Console.ReadLine();
                throw;
            }

            // Save package
            try
            {
                // Writes the replacements back to the installed file.
                p.SavePackage();
            }
            catch (Exception)
            {
                Console.WriteLine("Error in saving original Data.package, try run as Administrator.");
                Console.ReadLine();
                throw;
            }

            Console.WriteLine("All resources patched, have fun !");
            
            return true;
        }

        /// <summary>
        /// Starts an asynchronous download and returns at once; the completion handler continues
        /// the work. E.g. CSCZ with build 123456790 fetches SimCityLocaleCSCZ_123456790.7z from the
        /// update server into current_dir.
        /// </summary>
        public void DownloadLocale(String download_locale)
        {
            Console.Clear();
            Console.WriteLine("Downloading locale ...");
            new_locale = download_locale;

            try
            {
                using (WebClient wc = new WebClient())
                {
                    GameClientHeaders(wc);
                    file_Target_Download = string.Format("SimCityLocale{0}_{1}.7z", download_locale, buildversion);
                    save_Path = current_dir + "\\" + file_Target_Download;
                    wc.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(client_DownloadFileCompleted);
                    wc.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                    // Only starting the download can fail inside this try; errors during the
                    // transfer arrive later in the completion handler's e.Error.
                    wc.DownloadFileAsync(new Uri(string.Format("http://{0}/{1}",update_server,file_Target_Download)), save_Path); 
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Error downloading locale. Possibly update SimCity first.");
                Console.ReadLine();
                throw;
            }

            // LocalePatch later reads this lowercase form, e.g. CSCZ becomes cscz.
            new_locale = download_locale.ToLower().Replace("_","-");
        }

        private void client_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            try
            {
                Console.Clear();
                // Progress lines are printed only below 100 percent; the completion handler prints
                // the final message.
                if (e.ProgressPercentage != 100)
                {
                    Console.WriteLine("{0} downloaded {1} of {2} bytes. {3} % complete...", e.UserState, e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("client_DownloadProgressChanged error : " + ex.Message);
            }
        }

        /// <summary>
        /// On success extracts the archive into current_dir and patches; on failure it reports and
        /// stops. Extraction has to finish before LocalePatch opens the extracted Locale package.
        /// </summary>
        public void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                Console.WriteLine("Download Complete 100%");
                file_downloaded = true;
            }
            else
            {
                Console.WriteLine("Download Failed, please try again");
                Console.ReadLine();
                return;
            }

            var sevenZipPath = string.Format(@"{0}\7z.dll", current_dir);
            // Points the extraction library at the native 7z.dll that UnpackDlls wrote into the
            // working directory.
            SevenZipBase.SetLibraryPath(sevenZipPath);

            using (SevenZipExtractor em = new SevenZipExtractor(save_Path))
            {
                em.ExtractArchive(current_dir);
            }

            LocalePatch(new_locale);
        }
    }
}
