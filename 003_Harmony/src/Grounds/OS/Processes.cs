/*
 * Finds running programs by process name without extension and reports whether one runs, the
 * folder of its executable and, on Windows, its owner's SID; it also starts and stops programs.
 * Lookups pick the first process whose name matches case-insensitively and dispose the Process
 * they used. Results come back as Result values, with exceptions logged and turned into an
 * exception error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Management;

using Harmony.Grounds.FileSystem;

namespace Harmony.Grounds.OS;

/// Static class representing the system's processes retrieving utilities
public static class Processes {

    private static Process? GetProcess(string name) //as always, give the target name without the extension
    {
        // Scans all processes in order and stops at the first case-insensitive match, so with
        // several instances of a name, enumeration order decides which one is returned.
        Process?[] processes = Process.GetProcesses();
        Process? target = null;
        for (int idx = 0; null == target && idx < processes.Length; ++idx)
        {//loop on every running processes and save the found one
            if (processes[idx]!.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase))
                target = processes[idx];
        }
        foreach (Process? other in processes)
            if (other != target) other?.Dispose();
        return target;
    }


    /// Returns True if the process is running on the system, False otherwise
    public static bool IsRunning(string name) //as always, give the target name without the extension
    {
        bool output = false;
        var process = GetProcess(name);
        if (null != process) {
            Logger.DEV($"Application [{name}] has been found running with PID [{process!.Id}]");
            output = true;
            process.Dispose();
        }
        return output;
    }


    public static Result<Folder> GetExecutablePath(string name) //as always, give the target name without the extension
    {
        Result<Folder> output = Error.AAERROR_NOT_FOUND;
        
        var process = GetProcess(name);
        if (null != process) {
            // The main module of an elevated or other user's process cannot be read
            try {
                // The result is the folder holding the main module's file, so a process running
                // C:\Tools\app.exe gives C:\Tools.
                var module = process!.MainModule;
                if (null != module) {
                    File executable = new File(module.FileName);
                    output = executable.Dirname(); //can either be OK or an error, ERROR_NOT_RESOLVED for example
                    if (output.Ok()) {
                        Logger.DEV($"Application[{name}] has been found with executable path [{output.Value}]");
                    }
                } else {
                    // A process without a main module gives the generic error, which is then logged
                    // like a failed Dirname.
                    output = Error.AAERROR;
                }
                module?.Dispose();
            }
            catch (Exception exception) {
                Logger.ERR($"Failure in reading the main module of the process [{name}] due to exception: {exception}");
                output = Error.AAERROR_EXCEPTION;
            }
            if (output.Err()) {
                Logger.ERR($"Failure while retrieving the executable path of the process [{name}] (despite being found on the system), the procedure returned\r\nthe following result: {output}");
            }
            process.Dispose();
        }

        return output;
    }


    /// Returns the SID of the owner of the passed process if the process is running and found in the system,
    /// Err else
    /// Retrieve information about the owner of the process with the name [name] running on
    /// the system, through WMI on Windows.
    /// @param name Name OF THE EXECUTABLE to retrieve SID from.
    /// 
    public static Result<string> GetProcessOwnerID(string name) //as always, give the target name without the extension
    {
        Result<string> output = Error.AAERROR_NOT_FOUND;
        Process? process = GetProcess(name);
        if (null != process) {
            // On other systems the owner's user ID stands for the SID.
            if (OperatingSystem.IsWindows()) {
                try {
                    // Get the owner of the desired process and store it in a variable.
                    // Because their structure is
                    // list
                    //  [0] User
                    //  [1] Domain
                    // We have to do the same below:
                    // ===========
                    List<string> owners = new List<string>();
                    // The WMI query filters by PID, so it targets exactly the process GetProcess
                    // found.
                    using(var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {process.Id}")) {
                        foreach (ManagementBaseObject result in searcher.Get())
                        {
                            ManagementObject managementObject = (ManagementObject) result;
                            object[] argList = new object[2];
                            managementObject.InvokeMethod("GetOwner", argList);
                            owners.Add($"{argList[1]}\\{argList[0]}");
                        }
                    }
                    // ===========
                    if (owners.Count > 0)
                    {
                        // Only the first owner is looked up, against the local machine's account
                        // context, and its SID is returned as a string.
                        using(var context = new PrincipalContext(ContextType.Machine))
                        using(var user = UserPrincipal.FindByIdentity(context, owners[0])) {
                            if (null != user && null != user.Sid) {
                                output = user.Sid.Value;
                                Logger.DBG($"For process [{name}], we found [{owners.Count}] " +
                                    $"owners and deduced the user SID from [{owners[0]}] to be [{output.Value}]");
                            }
                            else {
                                Logger.ERR($"Failure in retrieving the SID for user from owner [{owners[0]}]");
                                output = Error.AAERROR_NOT_FOUND;
                            }
                        }
                    }
                    // No owner rows, for instance when the process ended after GetProcess, also
                    // reports not found.
                    if (owners.Count == 0)
                    {
                        Logger.ERR($"Failure in retrieving the Owner's information of process [{name}] with PID [{process.Id}]");
                        output = Error.AAERROR_NOT_FOUND;
                    }
                }
                catch (Exception exception) {
                    Logger.ERR($"Failure in retrieving the process [{name}] user ID due to exception: {exception}");
                    output = Error.AAERROR_EXCEPTION;
                }
            } else {
                output = GetUserID(process.Id);
            }
            process.Dispose();
        }
        else {
            Logger.ERR($"Failure in retrieving the process with name [{name}], no process was found");
        }
        
        return output;
    }

    /// Off Windows, the real user ID of the process with the ID [processID], read from procfs
    internal static string GetUserID(int processID)
    {
        return System.IO.File.ReadLines($"/proc/{processID}/status").First(line => line.StartsWith("Uid:")).Split('\t')[1];
    }

    /// @brief Starts the process located at the [executionPath] location on disk, in the
    /// [workingFolder]
    /// @warning It is assumed that each Resources are needed for the process to run are located inside
    /// the [workingFolder].
    public static Result Start(string executionPath, string workingFolder)
    {
        try {
            // The returned Process is discarded, so success means only that the launch call didn't
            // throw; the program can still exit or fail later.
            ProcessStartInfo startInfo = new ProcessStartInfo() { 
                FileName = OperatingSystem.IsWindows() ? executionPath : executionPath.Replace('\\', '/'),
                WorkingDirectory = workingFolder
            };
            Process.Start(startInfo);
            Logger.DBG($"Application at [{executionPath}] successfully started");
            return Error.AAOK;
        }
        catch(Exception exception)
        {
            Logger.ERR($"Failure while starting the process at [{executionPath}]: {exception}");
            return Error.AAERROR_EXCEPTION;
        }
    }
    
    private static Result Stop(Process process, int gracefulTimeout) {
        Result output = Error.AAOK;
        try {
            // CloseMainWindow returns false for a process without a main window, which skips the
            // grace period and goes straight to Kill; a true return still needs the process to
            // exit within gracefulTimeout ms.
            if (!process.CloseMainWindow() || !process.WaitForExit(gracefulTimeout)) {
                Logger.WRN($"Couldn't close gracefully the process after {gracefulTimeout}ms, time to kill it");
                process.Kill();
                // Waits with no timeout after Kill, so the call returns only once the process has
                // exited.
                process.WaitForExit();
            }
        }
        catch(Exception exception) {
            Logger.ERR($"Failure while stopping the process: {exception}");
            output = Error.AAERROR_EXCEPTION;
        }
        return output;
    }

    /// Stops every process named [name], first trying to close it gracefully within
    /// [gracefulTimeout] milliseconds, then killing it.
    /// Stops at the first failure.
    public static Result Stop(string name, int gracefulTimeout) {
        Result output = Error.AAOK;
        // Matches the exact name; an empty array leaves the result OK.
        var processes = Process.GetProcessesByName(name);
        // The iterator runs Stop after the body's log line, and the condition checks that result
        // before the next index, so after a failure the remaining processes keep running and that
        // failure is returned.
        for (int idx = 0; output.Ok() && idx < processes.Length; output = Stop(processes[idx], gracefulTimeout), ++idx) {
            Logger.DBG($"Now killing process #{idx} for target [{name}]");
        }
        foreach (Process process in processes)
            process.Dispose();

        return output;
    }
 
};
