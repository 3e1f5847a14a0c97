/*
 * Parses /target:, /source:, /waitforexit: and /autorun switches, optionally waits for a process
 * id to end, then moves the source over the target while keeping the old target as target.bak. If
 * that move fails, whatever sits at the target is deleted and the backup is moved back; if that
 * fails too, the backup is kept and the run stops. The source and backup are then deleted, and the
 * target may be started. The file helpers print their own exceptions; anything else is caught and
 * printed in Main.
 */
using System;

namespace AppUpdater
{
    class Program
    {
        static void Main()
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                if (args == null)
                {
                    return;
                }

                Console.WriteLine(Environment.CommandLine + "\r\n");

                bool autorun = false;
                int waitforexit = 0;
                string source = null;
                string target = null;

                // The first element is the executable path and matches no prefix. Prefixes are
                // case-sensitive, and a repeated switch overwrites the earlier value.
                foreach (string s in Environment.GetCommandLineArgs())
                {
                    if (s.StartsWith("/target:"))
                    {
                        target = s.Substring("/target:".Length);
                    }
                    else if (s.StartsWith("/source:"))
                    {
                        source = s.Substring("/source:".Length);
                    }
                    else if (s.StartsWith("/waitforexit:"))
                    {
                        // TryParse sets the value to 0 when parsing fails, so "/waitforexit:abc"
                        // skips the wait entirely.
                        int.TryParse(s.Substring("/waitforexit:".Length), out waitforexit);
                    }
                    else if (s.StartsWith("/autorun"))
                    {
                        autorun = true;
                    }
                }

                if (target == null)
                {
                    Console.WriteLine("target parameter is missing.");
                    return;
                }

                // Without /source no file is touched; only the wait and autorun run.
                if (source != null && !System.IO.File.Exists(source))
                {
                    Console.WriteLine("source file was not found.");
                    return;
                }

                if (waitforexit != 0)
                {
                    Console.WriteLine("waiting for process to exit: " + waitforexit);
                    System.Diagnostics.Process process = null;
                    try
                    {
                        // GetProcessById throws when no process has that id, and the empty catch
                        // turns that into a null result.
                        process = System.Diagnostics.Process.GetProcessById(waitforexit);
                    }
                    catch
                    {
                    }

                    if (process == null)
                    {
                        Console.WriteLine("process not found, skipping wait.");
                    }
                    else
                    {
                        process.WaitForExit();
                    }
                }

                if (source != null)
                {
                    bool targetfileexists = System.IO.File.Exists(target);
                    if (targetfileexists)
                    {
                        // An old backup is cleared first because File.Move throws when the
                        // destination already exists.
                        DeleteFile(target + ".bak");
                        if (!MoveFile(target, target + ".bak"))
                        {
                            Console.WriteLine("failed backing up target file.");
                            return;
                        }
                    }

                    if (!MoveFile(source, target))
                    {
                        Console.WriteLine("failed replacing target file with source.");
                        // The target is cleared so that the restoring move does not collide with a
                        // partial file.
                        DeleteFile(target);
                        if (targetfileexists && !MoveFile(target + ".bak", target))
                        {
                            // The backup is now the only copy of the old target, so it must stay.
                            Console.WriteLine("failed restoring target file from backup.");
                            return;
                        }
                    }
                    else
                    {
                        Console.WriteLine("file updated.");
                    }

                    // This runs on success and on failure. After a restore the .bak file is
                    // already gone, and deleting the missing file does nothing.
                    DeleteFile(source);
                    DeleteFile(target + ".bak");
                }

                if (autorun)
                {
                    Console.WriteLine("starting process...");
                    System.Diagnostics.Process.Start(target);
                }

                Console.WriteLine("done.");
            }
            catch (Exception e)
            {
                Console.WriteLine("error has occured: " + e.ToString());
            }
        }

        /// <summary>
        /// Reports failure through the return value instead of throwing, so that Main can choose to
        /// roll back.
        /// </summary>
        private static bool MoveFile(string source, string dest)
        {
            try
            {
                System.IO.File.Move(source, dest);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// File.Delete ignores a missing file. Other failures are printed and swallowed.
        /// </summary>
        private static void DeleteFile(string file)
        {
            try
            {
                System.IO.File.Delete(file);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
    }
}
