/*
 * Starts a console tool that first makes its bundled libraries loadable, both by answering
 * assembly resolve requests from embedded resources and by writing copies into the working
 * directory. It then builds the shared SimCity object, plays a window-growing animation on
 * Windows, prints a banner and shows the top menu. The menu's first entry hands control to the
 * SimCity object's locale selector. The menu constructor blocks until a listed key is pressed, and
 * the final ReadLine keeps the process alive afterwards, which matters because the locale download
 * finishes asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SimCityLanguagePatch
{
    class Program
    {
        public static SimCity sc;

        /// <summary>
        /// Draws the banner: the literal art is written in white, and the two single red-background
        /// spaces between black gaps are written as separate calls because each Write uses only the
        /// background colour set before it.
        /// </summary>
        private static void ASCII_vallevia()
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(@"
   /    /
  / \__/ \
 /        \ version: 0.1.4
 \  ");
            Console.BackgroundColor = ConsoleColor.Red;
            Console.Write(" ");
            Console.BackgroundColor = ConsoleColor.Black;
            Console.Write("  ");
            Console.BackgroundColor = ConsoleColor.Red;
            Console.Write(" ");
            Console.BackgroundColor = ConsoleColor.Black;
            Console.WriteLine(@"  /   _______________
  \      /  O| All Languages |
   \ ;; / .o |__ SUPPORTED __|
    \__/                   
                              ");
        }

        /// <summary>
        /// Ends the process with exit code 0 at once, so any menu loop still on the stack is
        /// abandoned rather than returned from.
        /// </summary>
        public static void quit() { Environment.Exit(0); }

        /// <summary>
        /// Called by the runtime when an assembly cannot be found normally; looks for a copy
        /// embedded in this executable and loads it from bytes, and returning null tells the
        /// runtime this handler could not supply it.
        /// </summary>
        public static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assembly = Assembly.GetExecutingAssembly();
            byte[] assemblyAsByteArry = null;
            // Reduces the requested name to its simple name, e.g. "SevenZipSharp, Version=...,
            // Culture=neutral" becomes "SevenZipSharp", and a bare "s3pi.Package.dll" becomes
            // "s3pi.Package".
            var assemblyName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");

            // Requests for satellite resource assemblies are declined here, so they never map onto
            // an embedded library name.
            if (assemblyName.EndsWith("_resources"))
                return null;

            // Builds the embedded resource name, e.g. SimCityLanguagePatch.dll.SevenZipSharp.dll,
            // the same naming UnpackDlls reads from.
            var resourceName = "SimCityLanguagePatch.dll." + new System.Reflection.AssemblyName(assemblyName) + ".dll";
            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                return null;
            // The whole stream is read into one array sized from its length, and the assembly is
            // loaded from those bytes.
            assemblyAsByteArry = new Byte[stream.Length];
            stream.Read(assemblyAsByteArry, 0, assemblyAsByteArry.Length);

            return Assembly.Load(assemblyAsByteArry);
        }

        /// <summary>
        /// Writes each embedded library into the current working directory unless a file of that
        /// name already exists, copying in 1024-byte chunks; existing files are left as they are
        /// even if they differ. The native 7z.dll copy matters because the download completion
        /// handler later points the extraction library at a file path in this directory.
        /// </summary>
        public static void UnpackDlls()
        {
            string f1, f2, f3, f4, f5, f6;

            f1 = @"SevenZipSharp.dll";
            if (!File.Exists(f1))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SimCityLanguagePatch.dll.SevenZipSharp.dll"))
                {
                    using (FileStream fileStream = File.Create(f1))
                    {
                        int length = 1024;
                        byte[] bytes = new byte[length];
                        int bytesRead;
                        while ((bytesRead = stream.Read(bytes, 0, length)) > 0)
                        {
                            fileStream.Write(bytes, 0, bytesRead);
                        }
                    }
                }
            }

            f2 = @"7z.dll";
            if (!File.Exists(f2))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SimCityLanguagePatch.dll.7z.dll"))
                {
                    using (FileStream fileStream = File.Create(f2))
                    {
                        int length = 1024;
                        byte[] bytes = new byte[length];
                        int bytesRead;
                        while ((bytesRead = stream.Read(bytes, 0, length)) > 0)
                        {
                            fileStream.Write(bytes, 0, bytesRead);
                        }
                    }
                }
            }

            f3 = @"s3pi.Interfaces.dll";
            if (!File.Exists(f3))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SimCityLanguagePatch.dll.s3pi.Interfaces.dll"))
                {
                    using (FileStream fileStream = File.Create(f3))
                    {
                        int length = 1024;
                        byte[] bytes = new byte[length];
                        int bytesRead;
                        while ((bytesRead = stream.Read(bytes, 0, length)) > 0)
                        {
                            fileStream.Write(bytes, 0, bytesRead);
                        }
                    }
                }
            }

            f4 = @"s3pi.Package.dll";
            if (!File.Exists(f4))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SimCityLanguagePatch.dll.s3pi.Package.dll"))
                {
                    using (FileStream fileStream = File.Create(f4))
                    {
                        int length = 1024;
                        byte[] bytes = new byte[length];
                        int bytesRead;
                        while ((bytesRead = stream.Read(bytes, 0, length)) > 0)
                        {
                            fileStream.Write(bytes, 0, bytesRead);
                        }
                    }
                }
            }

            f5 = @"s3pi.WrapperDealer.dll";
            if (!File.Exists(f5))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SimCityLanguagePatch.dll.s3pi.WrapperDealer.dll"))
                {
                    using (FileStream fileStream = File.Create(f5))
                    {
                        int length = 1024;
                        byte[] bytes = new byte[length];
                        int bytesRead;
                        while ((bytesRead = stream.Read(bytes, 0, length)) > 0)
                        {
                            fileStream.Write(bytes, 0, bytesRead);
                        }
                    }
                }
            }

            f6 = @"s3pi.Settings.dll";
            if (!File.Exists(f6))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SimCityLanguagePatch.dll.s3pi.Settings.dll"))
                {
                    using (FileStream fileStream = File.Create(f6))
                    {
                        int length = 1024;
                        byte[] bytes = new byte[length];
                        int bytesRead;
                        while ((bytesRead = stream.Read(bytes, 0, length)) > 0)
                        {
                            fileStream.Write(bytes, 0, bytesRead);
                        }
                    }
                }
            }

            f6 = @"s3pi.TextResource.dll";
            if (!File.Exists(f6))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SimCityLanguagePatch.dll.s3pi.TextResource.dll"))
                {
                    using (FileStream fileStream = File.Create(f6))
                    {
                        int length = 1024;
                        byte[] bytes = new byte[length];
                        int bytesRead;
                        while ((bytesRead = stream.Read(bytes, 0, length)) > 0)
                        {
                            fileStream.Write(bytes, 0, bytesRead);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grows the console window to 35 by 15, one step every 150 ms, filling each step with 75
        /// random characters on a random background, then clears. Height goes from 1 to 15 in 14
        /// steps and width from 5 to 35 in 30 steps, so the animation runs for about 44 times 150
        /// ms, roughly 6.6 seconds.
        /// </summary>
        public static void WindowAnimation()
        {
            // Height animation part
            int TargetWidth = 35;
            int TargetHeight = 15;
            int CurrentWidth = 5;
            int CurrentHeight = 1;

            //clear window area to black
            Console.SetWindowSize(1, 1);
            // The window is shrunk first because the buffer cannot be set smaller than the current
            // window; the buffer then fixes the final 35 by 15 area that the window grows into.
            Console.SetBufferSize(TargetWidth, TargetHeight);
            Console.BackgroundColor = ConsoleColor.Black;

            Random ColorGenerator = new Random();

            while (CurrentHeight != TargetHeight)
            {
                Console.ResetColor();

                Console.WindowHeight++;

                // Next(0, 14) yields colour values 0 to 13.
                Console.BackgroundColor = (ConsoleColor)ColorGenerator.Next(0, 14);
                for (int i = 0; i < 75; i++)
                    Console.Write(RandomLetter.GetLetter());

                CurrentHeight += 1;

                Console.SetWindowSize(CurrentWidth, CurrentHeight);
                Thread.Sleep(150);
            }

            while (CurrentWidth != TargetWidth)
            {
                Console.ResetColor();

                Console.WindowWidth++;
                Console.WindowWidth++;

                Console.BackgroundColor = (ConsoleColor)ColorGenerator.Next(0, 14);
                for (int i = 0; i < 75; i++)
                    Console.Write(RandomLetter.GetLetter());

                CurrentWidth += 1;

                Console.SetWindowSize(CurrentWidth, CurrentHeight);
                Thread.Sleep(150);
            }
            Console.ResetColor();
            Console.Clear();
        }

        /// <summary>
        /// Runs setup in a fixed order: resolver hook, library unpacking, SimCity construction,
        /// then the user interface. Each setup failure prints a message, waits for Enter so the
        /// text stays visible, and rethrows, ending the program.
        /// </summary>
        static void Main(string[] args)
        {
            // Registered before anything uses the bundled libraries, so their loads can be served
            // from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            try
            {
                UnpackDlls();
            }
            catch (Exception)
            {
                Console.WriteLine("Error in unpacking dll's");
                Console.ReadLine();
                throw;
            }

            try
            {
                sc = new SimCity();
            }
            catch (Exception) 
            {
                Console.WriteLine("Error in initializing SimCity object");
                Console.ReadLine();
                throw; 
            }

            List<MenuItem> list = new List<MenuItem>();

            // Window sizing calls are made only on Windows NT platforms; elsewhere the animation
            // is skipped.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                WindowAnimation();

            ASCII_vallevia();

            MenuItem option0 = new MenuItem("(1) Select language/locale", sc.menu_LocaleSelector, '1', ConsoleColor.Green);
            MenuItem option1 = new MenuItem("(Q) Quit", quit, 'q', ConsoleColor.Red);

            list.Add(option0);
            list.Add(option1);

            // Blocks until 1 or q is pressed; option 1 runs the locale selector inside this call,
            // which may in turn start a download.
            new MenuBuilder(list, "SC2013-LocalePatcher-0.1.4-vallevia", false, 15, 35);

            // Keeps the process running after the menus return, since DownloadLocale only starts
            // an asynchronous download whose completion handler extracts and patches later.
            Console.ReadLine();
        }

        /// <summary>
        /// Supplies random characters for the window animation.
        /// </summary>
        public static class RandomLetter
        {
            private static Random _random = new Random();

            public static char GetLetter()
            {
                // Next(80, 110) returns 80 to 109, so the character code is 119 to 148; e.g. 80
                // gives 119.
                int num = _random.Next(80, 110);
                return (char)(39 + num);
            }
        }
    }
}
