/*
 * Registers locally built Unreal Engine folders in the current user's registry under Software\Epic
 * Games\Unreal Engine\Builds, where each value maps an identifier to an engine root folder. Main
 * checks for administrator rights, collects scan roots from the command line and runs list,
 * update, clean, full scan or remove based on the first argument. Update looks at the subfolders
 * of each root, spots an engine by its editor executable, takes an identifier from a key file or a
 * fresh GUID, and AdjustRegistryKey writes it. Before writing, AdjustRegistryKey drops values
 * already pointing at that folder. Cleanup and remove delete values after asking the user. The
 * methods share no fields: each opens and closes its own registry handles, and paths are
 * normalised to forward slashes so stored values compare equal to scanned folders.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace UERegister
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("");
            Console.WriteLine("====================================");
            Console.WriteLine(" UERegister - 2.0.21022");
            Console.WriteLine(" (C) 2022 - Sample Author");
            Console.WriteLine(" http://www.tools.example");
            Console.WriteLine("=====================================");
            Console.WriteLine("");

            // The process stops here, before any registry access, unless it runs elevated as an
            // administrator.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) == false)
            {
                Console.WriteLine("UERegister requires Admin Privlages.  Please relaunch and run as admin to use it.");
                return;
            }


            //  Build final scan path(s)
            List<string> scanPaths = new List<string>();
            // args[0] is the command, so scan roots start at index 1, and roots that do not exist
            // are dropped without a message; for example "u C:/Dev X:/missing" leaves only C:/Dev.
            if (args.Count() > 1)
            {
                for (int iPath = 1; iPath < args.Count(); iPath++)
                {
                    string testPath = args[iPath];
                    if (Directory.Exists(testPath) == true)
                    {
                        scanPaths.Add(testPath);
                    }
                }
            }
            // The current directory is the fallback both when no roots are given and when every
            // given root was dropped.
            if (scanPaths.Count() == 0)
            {
                scanPaths.Add(Directory.GetCurrentDirectory());
            }

            // Commands are compared lower-cased, so "U", "Update" and "update" all select the same
            // branch.
            if (args.Count() > 0)
            {
                if (args[0].ToLower() == "l" || args[0].ToLower() == "list")
                {
                    ListBuilds();
                }
                else if (args[0].ToLower() == "u" || args[0].ToLower() == "update")
                {
                    PerformUpdate(scanPaths);
                }
                else if (args[0].ToLower() == "c" || args[0].ToLower() == "clean")
                {
                    PerformCleanup();
                }
                else if (args[0].ToLower() == "f" || args[0].ToLower() == "fullscan")
                {
                    // Update runs before cleanup so builds found in this run are already
                    // registered when cleanup checks entries, and their editors exist, so they are
                    // not offered as orphans.
                    PerformUpdate(scanPaths);
                    PerformCleanup();
                }
                else if (args[0].ToLower() == "r" || args[0].ToLower() == "remove")
                {
                    RemoveBuild();
                }
                else
                {
                    Help();
                }
            }
            else
            {
                Help();
            }

            Console.WriteLine("");
            Console.WriteLine("Task Completed!");
        }

        static void Help()
        {
            Console.WriteLine("UERegister neeeds to make changes to your registry, use at your own risk!");
            Console.WriteLine("");
            Console.WriteLine("This tool can be used to auto-register Unreal Engine custom install builds. It will scan all of the sub-folders");
            Console.WriteLine("at the roots specified, looking for Unreal Engine drops. If it finds any, it will add them to your system.");
            Console.WriteLine("NOTE: it only adds custom install builds, not builds downloaded via the Epic Games Store. Additionally,");
            Console.WriteLine("if you do not specify a path to search, the current path will be used. ");
            Console.WriteLine("");
            Console.WriteLine("usage: UERegister <ls|list|u|update> <path_to_search> <path_to_search>...");
            Console.WriteLine("");
            Console.WriteLine("'l' or 'list'      - Displays all builds installed on this PC");
            Console.WriteLine("'u' or 'update'    - Scans for Engine builds. ");
            Console.WriteLine("'c' or 'clean'     - Verifies all custom builds and cleans up stale ones");
            Console.WriteLine("'f' or 'fullscan'  - update then clean");
            Console.WriteLine("'r' or 'remove'    - removes an entry");
            Console.WriteLine("");
            Console.WriteLine("For example, \"UERegister u C:/Dev F:/Dev\" would search 2 directories for builds; C:/Dev and F:/Dev ");
        }

        /// <summary>
        /// Prints machine-wide versions from the 64-bit view of HKLM, then the current user's
        /// Builds values grouped by whether their name looks like a braced identifier.
        /// </summary>
        static void ListBuilds()
        {
            RegistryKey engineKeyHKLM = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EpicGames\\Unreal Engine\\", false);

            Console.WriteLine("Epic Official Versions");
            Console.WriteLine("======================");
            // The flag stays true until at least one value is printed, so true here means the " --
            // none" line is needed.
            bool found = true;
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                RegistryKey rk = localKey.OpenSubKey("SOFTWARE\\EpicGames\\Unreal Engine");
                if (rk != null)
                {
                    // Each version subkey prints one line per value it holds, so a subkey without
                    // values contributes nothing.
                    foreach (string sVerKey in rk.GetSubKeyNames())
                    {
                        RegistryKey verKey = rk.OpenSubKey(sVerKey);
                        foreach (string sVal in verKey.GetValueNames())
                        {
                            string sPath = (string)verKey.GetValue(sVal);
                            Console.WriteLine("Version " + sVerKey + " @ \"" + sPath + "\"");
                            found = false;
                        }
                        verKey.Close();
                    }
                    rk.Close();
                }
            }
            if (found == true)
            {
                Console.WriteLine(" -- none");
            }

            Console.WriteLine("");
            List<string> keyNamed = new List<string>();
            List<string> keyNotNamed = new List<string>();
            RegistryKey engineKeyHKCU = Registry.CurrentUser.OpenSubKey("Software\\Epic Games\\Unreal Engine\\Builds", true);
            if (engineKeyHKCU != null)
            {
                foreach (string subKey in engineKeyHKCU.GetValueNames())
                {
                    string path = ((string)engineKeyHKCU.GetValue(subKey)).Replace("\\", "/");
                    // Names starting with '{' count as unnamed; identifiers generated by
                    // PerformUpdate come from Guid.ToString() without braces, so those show under
                    // Custom Install Builds.
                    if (subKey.Substring(0, 1) != "{")
                    {
                        keyNamed.Add("'" + subKey + "' @ \"" + path + "\"");
                    }
                    else
                    {
                        keyNotNamed.Add(subKey + " @ \"" + path + "\"");
                    }
                }
                engineKeyHKCU.Close();
            }
            // This handle from the start of the method is only used to be closed here.
            if (engineKeyHKLM != null)
            {
                engineKeyHKLM.Close();
            }

            if (keyNamed.Count > 0)
            {
                Console.WriteLine("Custom Install Builds");
                Console.WriteLine("=====================");
                foreach (string v in keyNamed)
                {
                    Console.WriteLine(v);
                }
                Console.WriteLine("");
            }

            if (keyNotNamed.Count > 0)
            {
                Console.WriteLine("Unnamed Install Builds");
                Console.WriteLine("=====================");
                foreach (string v in keyNotNamed)
                {
                    Console.WriteLine(v);
                }
                Console.WriteLine("");
            }

        }



        /// <summary>
        /// An entry counts as an orphan when neither UE4Editor.exe nor UnrealEditor.exe exists
        /// under its stored path, and each orphan needs its own yes/no answer.
        /// </summary>
        static void PerformCleanup()
        {
            Console.WriteLine("Looking for Orphan Registry Entries...");
            RegistryKey engineKeyHKCU = Registry.CurrentUser.OpenSubKey("Software\\Epic Games\\Unreal Engine\\Builds", true);
            if (engineKeyHKCU != null)
            {
                int cDeleted = 0;
                // GetValueNames returns an array snapshot, so deleting values inside the loop does
                // not disturb the enumeration.
                foreach (string subKey in engineKeyHKCU.GetValueNames())
                {
                    string path = ((string)engineKeyHKCU.GetValue(subKey)).Replace("\\", "/");
                    if (File.Exists(path + "/Engine/Binaries/Win64/UE4Editor.exe") == false && File.Exists(path + "/Engine/Binaries/Win64/UnrealEditor.exe") == false)
                    {
                        Console.Write("  Found Orphan " + subKey + " delete it (Y/N):");
                        // ReadKey returns after one key press without Enter; any key other than y
                        // or Y keeps the value.
                        ConsoleKeyInfo cki = Console.ReadKey();
                        Console.WriteLine("");
                        if (cki.KeyChar == 'y' || cki.KeyChar == 'Y')
                        {
                            engineKeyHKCU.DeleteValue(subKey);
                            cDeleted++;
                        }
                    }
                }

                Console.WriteLine("");
                Console.WriteLine("=========================");
                // The summary is only printed when the Builds key exists; otherwise cleanup prints
                // just its opening line.
                if (cDeleted == 0)
                {
                    Console.WriteLine("No orphans deleted!");
                }
                else
                {
                    Console.WriteLine(cDeleted.ToString() + " orphans deleted.");
                }
            }
        }


        /// <summary>
        /// Only the direct subfolders of each root are checked, so an engine nested two levels
        /// below a root is not found.
        /// </summary>
        static void PerformUpdate(List<string> ScanPaths)
        {

            for (int iPaths = 0; iPaths < ScanPaths.Count(); iPaths++)
            {
                Console.WriteLine("Scanning \"" + ScanPaths[iPaths] + "\" for Builds...");
                int count = 0;

                string[] directories = Directory.GetDirectories(ScanPaths[iPaths]);
                foreach (string dir in directories)
                {
                    // Either editor name marks a build, which covers engines that ship
                    // UE4Editor.exe as well as those that ship UnrealEditor.exe.
                    if (File.Exists(dir + "/Engine/Binaries/Win64/UE4Editor.exe") == true ||
                        File.Exists(dir + "/Engine/Binaries/Win64/UnrealEditor.exe") == true)
                    {
                        count++;
                        // The forward-slash form matches the normalisation AdjustRegistryKey
                        // applies to stored values, so rescanning the same folder replaces its
                        // earlier entry rather than adding a second one.
                        string dirName = dir.Replace("\\", "/");

                        string associatedGUID = "";
                        // UERegister.key is preferred; the other name is only checked when it is
                        // missing.
                        string idFile = "UERegister.key";
                        if (File.Exists(dir + "/" + idFile) == false)
                        {
                            // if the UERegister.key doesn't exist.  Try the legacy key name as well
                            idFile = "UE4Register.key";
                        }

                        if (File.Exists(dir + "/" + idFile) == true)
                        {
                            // The file contents become the value name verbatim, including any
                            // trailing newline or spaces.
                            associatedGUID = File.ReadAllText(dirName + "/" + idFile);
                        }
                        else
                        {
                            // The generated identifier is not written back to disk, so without a
                            // key file each scan registers the folder under a new identifier; the
                            // previous value is still removed by its matching path.
                            associatedGUID = System.Guid.NewGuid().ToString();
                        }

                        Console.Write("  Found '" + associatedGUID + "' @ \"" + dir + "\"... ");
                        // An empty key file yields an empty identifier, and that build is reported
                        // but not registered.
                        if (associatedGUID != "")
                        {
                            AdjustRegistryKey(associatedGUID, dirName);
                        }
                    }
                }

                Console.WriteLine("");
                // count is reset for each root, so the totals are per root, not for the whole run.
                if (count == 0)
                {
                    Console.Write("  No UE4 Builds Found!");
                }
                else
                {
                    Console.WriteLine("  Found " + count.ToString() + " builds.");
                }
                Console.WriteLine("");
            }




        }

        /// <summary>
        /// Ensures the Epic Games, Unreal Engine and Builds keys exist, creating each missing level
        /// under HKCU\Software. It then removes every value whose normalised path equals Directory
        /// and writes Key = Directory.
        /// </summary>
        static void AdjustRegistryKey(string Key, string Directory)
        {
            // The message is printed before any registry work, so a failure message below follows
            // it on the next line.
            Console.WriteLine("Updated!");

            
            RegistryKey engineKeyUnrealEngine = null;
            RegistryKey engineKeyBuilds = null;
            RegistryKey engineKeyEpicGames = Registry.CurrentUser.OpenSubKey("Software\\Epic Games\\", true);
            if (engineKeyEpicGames == null)
            {
                // When Epic Games is missing it is created under Software, opened writable so
                // CreateSubKey is allowed.
                engineKeyEpicGames = Registry.CurrentUser.OpenSubKey("Software", true).CreateSubKey("Epic Games");
            }

            if (engineKeyEpicGames == null)
            {
                Console.WriteLine("Unable to create the required registry entry 'Software\\Epic Games'");
                return;
            }

            engineKeyUnrealEngine = Registry.CurrentUser.OpenSubKey("Software\\Epic Games\\Unreal Engine", true);
            if (engineKeyUnrealEngine == null)
            {
                engineKeyUnrealEngine = engineKeyEpicGames.CreateSubKey("Unreal Engine");
            }

            if (engineKeyUnrealEngine == null)
            {
                Console.WriteLine("Unable to create the required registry entry 'Software\\Epic Games\\Unreal Engine'");
                engineKeyEpicGames.Close();
                return;
            }

            engineKeyBuilds = Registry.CurrentUser.OpenSubKey("Software\\Epic Games\\Unreal Engine\\Builds", true);
            if (engineKeyBuilds == null)
            {
                engineKeyBuilds = engineKeyUnrealEngine.CreateSubKey("Builds");
            }

            if (engineKeyBuilds == null)
            {
                Console.WriteLine("Unable to create the required registry entry 'Software\\Epic Games\\Unreal Engine\\Builds'");
                engineKeyUnrealEngine.Close();
                engineKeyEpicGames.Close();
                return;
            }

            // Builds is opened again for editing; engineKeyBuilds above only guarantees that the
            // key exists.
            RegistryKey engineKeyCU = Registry.CurrentUser.OpenSubKey("Software\\Epic Games\\Unreal Engine\\Builds", true);
            if (engineKeyCU != null)
            {
                foreach (string subKey in engineKeyCU.GetValueNames())
                {
                    // The comparison is exact and case-sensitive, so "C:/Dev/UE" and "c:/dev/UE"
                    // count as different folders and both entries stay.
                    if (((string)engineKeyCU.GetValue(subKey)).Replace("\\", "/") == Directory)
                    {
                        // A value already named Key is deleted here when it holds the same path
                        // and rewritten below; if it holds another path, SetValue simply
                        // overwrites it.
                        engineKeyCU.DeleteValue(subKey);
                    }
                }

                engineKeyCU.SetValue(Key, Directory);
                engineKeyCU.Close();
            }
            engineKeyBuilds.Close();
            engineKeyUnrealEngine.Close();
            engineKeyEpicGames.Close();
        }

        /// <summary>
        /// Lists the current user's Builds values numbered from 1 and deletes the one whose number
        /// the user types.
        /// </summary>
        static void RemoveBuild()
        {
            Console.WriteLine("!!! WARNING!!! ");
            Console.WriteLine("");
            Console.WriteLine("This commands makes permenant changes to your registry.  Be careful!");
            Console.WriteLine("");
            Console.WriteLine("Select Custom Build to Remove...");
            Console.WriteLine("------------------------------------------------------");

            List<string> keyNamed = new List<string>();

            int inc = 1;
            RegistryKey engineKeyCU = Registry.CurrentUser.OpenSubKey("Software\\Epic Games\\Unreal Engine\\Builds", true);
            if (engineKeyCU != null)
            {
                foreach (string subKey in engineKeyCU.GetValueNames())
                {
                    string fullPath = ((string)engineKeyCU.GetValue(subKey)).Replace("\\", "/");
                    keyNamed.Add(subKey);
                    Console.WriteLine(inc.ToString() + ". '" + subKey + "' @ \"" + fullPath + "\"");
                    inc++;
                }
            }

            Console.WriteLine("");
            Console.Write("(x to Abort) Remove Build #");
            // Input is read as a whole line, so a number needs Enter, unlike the single-key prompt
            // in cleanup.
            string sIdx = Console.ReadLine().ToLower();
            Console.WriteLine("");

            try
            {
                // Any non-numeric input, "x" included, makes int.Parse throw, and the outer catch
                // reports it as Aborted.
                int idx = int.Parse(sIdx);
                // The displayed numbers start at 1, so with three entries the input "3" gives
                // index 2 and removes the third, while "0" or "4" fall outside the range and
                // nothing is removed or printed.
                idx--;

                if (idx >= 0 && idx < keyNamed.Count())
                {
                    Console.Write("Removing '" + keyNamed[idx] + "'...");
                    // The inner handler reports a failed deletion with the exception text instead
                    // of letting it reach the outer handler, which would report it as Aborted.
                    try
                    {
                        engineKeyCU.DeleteValue(keyNamed[idx]);
                        Console.WriteLine("Done!");
                    }
                    catch (Exception v)
                    {
                        Console.WriteLine("Failed: " + v.ToString());
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Aborted!");
            }
        }
    }
}
