/*
 * Undoes a ClickShield install when run with a "del" argument. It removes named Windows Firewall
 * rules through the HNetCfg.FwPolicy2 COM object, ends running supervisor processes, and deletes
 * the autorun value for the current user and for each loaded user hive. It then clears the
 * machine-wide NoRun Explorer policy and deletes the config file and its folder under roaming
 * application data. The steps sit in separate try blocks that only print the error, so a failure
 * in one block doesn't stop later blocks. The program exits with code 0 in every case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using Microsoft.Win32;
namespace InstallTool
{
    class Program
    {
        static void Main(string[] args)
        {
           
            // LINQ Contains needs one argument to equal "del" exactly, case-sensitively; any other
            // arguments are ignored.
            if (args.Contains("del"))
            {
                // Rules are matched by their exact display name, so these strings must stay
                // identical to the names the rules were created with.
                RemoveRule("[ClickShield] Block Mshta.exe");
                RemoveRule("[ClickShield] Block Bitsadmin.exe");
                RemoveRule("[ClickShield] Block Certutil.exe");
                RemoveRule("[ClickShield] Block Curl.exe");
                RemoveRule("[ClickShield] Block Wscript.exe");
                RemoveRule("[ClickShield] Block Cscript.exe");
                RemoveRule("[ClickShield] Block Regsvr32.exe");
                RemoveRule("[ClickShield] Block Rundll32.exe");
                RemoveRule("[ClickShield] Block Mshta.exe");
                RemoveRule("[ClickShield] Block Bitsadmin.exe");
                RemoveRule("[ClickShield] Block Certutil.exe");
                RemoveRule("[ClickShield] Block Curl.exe");
                RemoveRule("[ClickShield] Block Wscript.exe");
                RemoveRule("[ClickShield] Block Cscript.exe");
                RemoveRule("[ClickShield] Block Regsvr32.exe");
                RemoveRule("[ClickShield] Block Rundll32.exe");
                // The kill loop and both autorun removals share this try, so an exception from any
                // Kill skips the registry cleanup below.
                try
                {
                    // Kill any existing instances of ClickShieldsupervisor
                    foreach (var process in Process.GetProcessesByName("ClickShieldsupervisor"))
                    {
                        process.Kill();
                    }

                    // Remove the current user's autorun entry
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        // DeleteValue is passed false, so it would not throw for a missing value
                        // either.
                        if (key != null && key.GetValue("ClickShield Clipboard Supervisor") != null)
                        {
                            key.DeleteValue("ClickShield Clipboard Supervisor", false);
                        }
                    }

                    // Loop through all user profiles and remove autorun entries
                    foreach (var userSid in Registry.Users.GetSubKeyNames())
                    {
                        // HKEY_USERS lists only loaded hives. The S-1-5-21 prefix keeps ordinary
                        // account SIDs, and the _Classes suffix filter drops their per-user class
                        // hives, which hold no Run key.
                        if (userSid.StartsWith("S-1-5-21") && !userSid.EndsWith("_Classes"))
                        {
                            using (RegistryKey key = Registry.Users.OpenSubKey($@"{userSid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                            {
                                if (key != null && key.GetValue("ClickShield Clipboard Supervisor") != null)
                                {
                                    key.DeleteValue("ClickShield Clipboard Supervisor", false);
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }


                try
                {
                    // Opening HKLM for writing needs administrative rights; without them the
                    // exception is caught and printed below.
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\POLICIES\EXPLORER", true))
                    {
                        if (key != null)
                        {
                            key.DeleteValue("NoRun", false);
                        }
                        key?.Close();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }


                try
                {
                    // File.Delete ignores a missing file but throws if the ClickShield folder
                    // itself is absent.
                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ClickShield\ClickShieldCfg.ini");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }

                try
                {
                    // The recursive delete removes anything left in the folder. A missing folder
                    // throws, and the error is printed.
                    Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ClickShield", true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }

            }
            Environment.Exit(0);
        }

        private static void RemoveRule(string ruleName)
        {
            try
            {
                // Passing true makes this throw when the ProgID isn't registered instead of
                // returning null.
                Type icfPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true);
                dynamic firewallPolicy = Activator.CreateInstance(icfPolicy2);
                // The call is late-bound through dynamic, so it is resolved against the COM object
                // at run time.
                firewallPolicy.Rules.Remove(ruleName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }
    }
}
