/*
 * Runs as a Windows service that turns command records from a SQL view into actions. On start it
 * connects through CmUtils, gives SqlUtility the returned connection string and records the newest
 * existing record, then starts a polling timer, a background consumer task and a watchdog timer.
 * Each poll queues new CommandEvents into a BlockingCollection and runs any PXE-flag clears that
 * have come due. The consumer takes events one at a time, parses their JSON and dispatches them to
 * AdUtils, CmUtils or an external process. Started process ids are shared with the watchdog, which
 * kills processes that have run past the time limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Win32;
using Newtonsoft.Json;
using RennoVan.ActiveDirectory;
using RennoVan.Common;
using RennoVan.ConfigMgr;
using RennoVan.Extensions;
using RennoVan.Sql;
using System.Text.RegularExpressions;

namespace RennoVan
{
    public class RennoVan : ServiceBase
    {
        /// <summary>
        /// Polling delay in seconds, converted to milliseconds for the timer: 15 gives 15000.
        /// </summary>
        private int PollingIntervalSeconds { get; set; } = 15;
        /// <summary>
        /// Age limit for custom processes; the watchdog kills any process that started this many
        /// minutes ago or earlier.
        /// </summary>
        private int MaxRunTimeMinutes { get; set; } = 5;
        private System.Timers.Timer PollingTimer { get; set; } = new System.Timers.Timer();
        private System.Timers.Timer RuntimeTimer { get; set; } = new System.Timers.Timer();
        /// <summary>
        /// Hand-off between the poll and the single consumer task; the default backing queue keeps
        /// commands in the order they were read, and with no bound TryAdd does not block.
        /// </summary>
        private BlockingCollection<CommandEvent> CmdColl { get; set; } = new BlockingCollection<CommandEvent>();
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Ids of started custom processes, shared between RunProc on the consumer thread and the
        /// watchdog on a timer thread, so every access locks the list.
        /// </summary>
        private List<int> RunningProcs { get; set; } = new List<int>();
        /// <summary>
        /// Pending PXE-flag clears with their due times, added by the dispatcher and drained by the
        /// poll, always under a lock on the list.
        /// </summary>
        private List<PxeClearResource> PxeList { get; set; } = new List<PxeClearResource>();

        public RennoVan()
        {
            InitializeComponent();
            // Turns off the automatic event log entries that ServiceBase writes for start, stop
            // and similar commands.
            AutoLog = false;
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.</param>
        protected override void OnStart(string[] args)
        {
            Globals.Log.Information("Service Starting");

            //Connect to SMS Provider.
            if (!CmUtils.Connect())
            {
                // Each failure during start calls Stop and returns before the timers and the
                // consumer start, so nothing polls without a provider connection and a database.
                Globals.Log.Error("Failed to connect to SMS Provider.");
                Stop();
                return;
            }

            //Get Sql Connection
            var sqlConnectionString = CmUtils.GetSqlConnection();
            if (sqlConnectionString != null)
            {
                Globals.Log.Information($"sqlConnectionString: '{sqlConnectionString}'");
                // Must be set before SetLastRecId and before any poll, because SqlUtility holds it
                // in static state.
                SqlUtility.ConnectionString = sqlConnectionString;

                // Sets the starting watermark to the newest existing RecordID, so only messages
                // that arrive after startup become commands.
                if (!SqlUtility.SetLastRecId())
                {
                    Globals.Log.Error("Failed to get last RecordID.");
                    Stop();
                    return;
                }
            }
            else
            {
                Globals.Log.Error("Failed to get sqlConnectionString.");
                Stop();
                return;
            }

            //Setup PollingTimer
            PollingTimer.Interval = PollingIntervalSeconds * 1000;
            // With AutoReset off the timer fires once; the handler restarts it after each poll
            // finishes, so polls never overlap and the next one begins 15 s after the previous one
            // ends.
            PollingTimer.AutoReset = false;
            PollingTimer.Elapsed += PollingTimer_Elapsed;
            PollingTimer.Start();

            // The consumer blocks on the queue until the first poll adds work.
            HandleCommands();

            // 30 * 1000 = 30000 ms between watchdog checks; the handler also restarts this timer
            // itself.
            RuntimeTimer.Interval = 1000 * 30; //every 30 sec
            RuntimeTimer.AutoReset = false;
            RuntimeTimer.Elapsed += RuntimeTimer_Elapsed;
            RuntimeTimer.Start();

            Globals.Log.Information("Service Started");
        }

        protected override void OnStop()
        {
            CmUtils.Disconnect();
            Globals.Log.Information("Service stopping");
        }

        private void RuntimeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped while the check runs and started again at the end, so a slow check cannot
            // overlap the next one.
            RuntimeTimer.Stop();

            var removeProcs = new List<int>();
            Process proc = null;
            List<int> procIds;
            // Copies the ids under the lock so the list is not held while processes are looked up
            // or killed.
            lock (RunningProcs) procIds = RunningProcs.ToList();
            foreach (var procId in procIds)
            {
                try
                {
                    // GetProcessById throws when no process has that id, meaning it has exited, so
                    // the id is dropped from tracking.
                    proc = Process.GetProcessById(procId);
                }
                catch
                {
                    removeProcs.Add(procId);
                    continue;
                }
                try
                {
                    // With the 5-minute limit, a process started 5 minutes 10 seconds ago is
                    // killed, while one started 4 minutes ago survives until a later check.
                    if (proc.StartTime <= System.DateTime.Now.AddMinutes(-MaxRunTimeMinutes))
                    {
                        proc.Kill();
                        removeProcs.Add(procId);
                    }
                }
                catch (Exception ex)
                {
                    // A failed kill or StartTime read is only logged; the id stays tracked and is
                    // tried again on the next check.
                    Globals.Log.Error(ex.Message);
                }
                proc.Dispose();
            }

            removeProcs.ForEach(p =>
            {
                // Takes the lock for each id and checks Contains first, so an id that is already
                // gone causes no error.
                lock (RunningProcs) if (RunningProcs.Contains(p)) RunningProcs.Remove(p);
            });

            RuntimeTimer.Start();
        }

        /// <summary>
        /// The timer does not wait for this async void handler, but the Stop/Start pair around the
        /// await keeps polls serial.
        /// </summary>
        private async void PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PollingTimer.Stop();
            await PollCommandEvents();
            PollingTimer.Start();
        }
        public async Task PollCommandEvents()
        {
            try
            {
                // Fetch failures are logged, and the poll still goes on to the PXE clears.
                var eventList = await SqlUtility.GetJobsFromDb();
                foreach (var cmdEvent in eventList)
                {
                    CmdColl.TryAdd(cmdEvent);
                }
            }
            catch (Exception ex)
            {
                Globals.Log.Error(ex.Message);
            }

            // Clear PXE flag when timer thinks so.
            var tmpList = new List<PxeClearResource>();
            // Due entries are copied under the lock and cleared outside it, and each entry is
            // removed only after its ClearPXEFlag call returns. An entry due 5 minutes after a
            // RemoveFromOSDCollection command is cleared by the first poll at or after that time.
            lock (PxeList) PxeList.Where(x => x.When <= System.DateTime.Now).ToList().ForEach(x => tmpList.Add(x));
            tmpList.ForEach(x =>
            {
                CmUtils.ClearPXEFlag(x.ResourceId);
                lock (PxeList) PxeList.Remove(x);
            });
        }

        private void HandleCommands()
        {
            // One consumer loop on the thread pool that never exits, so commands are handled
            // strictly one after another.
            Task.Run(async () =>
            {
                while (true)
                {
                    CommandEvent tmpCmd = null;
                    try
                    {
                        // Take blocks until an item is available; it throws
                        // InvalidOperationException only if the collection is marked complete for
                        // adding.
                        tmpCmd = CmdColl.Take();
                    }
                    catch (InvalidOperationException opEx)
                    {
                        Globals.Log.Error(opEx.Message);
                        continue;
                    }

                    try
                    {
                        // Any exception from parsing or dispatch is logged and the loop moves on;
                        // the failed command is not retried.
                        MakeAJob(tmpCmd);
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.Error(ex.Message);
                    }
                }
            });
        }

        private string InsertEscape(string instring)
        {
            // Doubles every backslash so raw Windows paths become valid JSON escapes, then folds
            // four back to two so pairs that were already escaped stay as they were. Example:
            // C:\Temp becomes C:\\Temp, and C:\\Temp becomes C:\\\\Temp and then C:\\Temp again.
            string updatedCommand = Regex.Replace(instring, @"\\", @"\\");
            return updatedCommand.Replace(@"\\\\", @"\\");
        }

        private void MakeAJob(CommandEvent cmd)
        {
            JsonDescription tmpCommand = null;
            try
            {
                // The command text must be a JSON array; only its first element is used.
                tmpCommand = JsonConvert.DeserializeObject<List<JsonDescription>>(cmd.Command.Trim()).First();
            }
            catch
            {
                // Retried once after escaping the backslashes; if this attempt also throws, the
                // exception reaches the consumer loop, which logs it.
                tmpCommand = JsonConvert.DeserializeObject<List<JsonDescription>>(InsertEscape(cmd.Command.Trim())).First();
            }
            

            // Null only when the array's first element is itself null.
            if (tmpCommand == null)
            {
                Globals.Log.Error($"Failed Processing command: '{cmd.Command}'");
                return;
            }

            // Cmd, Arg and Name come from the JSON entry, while ResourceId comes from the database
            // record.
            var tmpJob = new Job
            {
                Command = tmpCommand.Cmd,
                Args = tmpCommand.Arg,
                Name = tmpCommand.Name,
                ResourceId = cmd.ResourceId
            };

            ProcessJob(tmpJob);
        }

        private void ProcessJob(Job cmd)
        {
            Globals.Log.Information($"Processing command: '{cmd.Command}'");

            // Every AdUtils call takes Name; CmUtils calls take ResourceId, except
            // DeleteDiscoveredSystems, which takes Name. An unmatched Command does nothing after
            // the log line.
            switch (cmd.Command)
            {
                case "AddToADGroup":
                    AdUtils.AddToADGroup(cmd.Name, cmd.Args);
                    break;
                case "AddToCollection":
                    CmUtils.AddToCollection(cmd.ResourceId, cmd.Args);
                    break;
                case "AddToManagedBy":
                    AdUtils.AddToManagedBy(cmd.Name, cmd.Args);
                    break;
                case "ClearLapsPasswordTimestamp":
                    AdUtils.ClearLapsPasswordTimestamp(cmd.Name);
                    break;
                case "ClearPXEFlag":
                    CmUtils.ClearPXEFlag(cmd.ResourceId);
                    break;
                case "DeleteDiscoveredSystems":
                    CmUtils.DeleteDiscoveredSystems(cmd.Name);
                    break;
                case "DeleteUDA":
                    CmUtils.DeleteUDA(cmd.ResourceId);
                    break;
                case "DisableComputerAccount":
                    AdUtils.DisableComputerAccount(cmd.Name);
                    break;
                case "MoveToOU":
                    AdUtils.MoveToOU(cmd.Name, cmd.Args);
                    break;
                case "RemoveFromADGroup":
                    AdUtils.RemoveFromADGroup(cmd.Name, cmd.Args);
                    break;
                case "RemoveFromCollection":
                    CmUtils.RemoveFromCollection(cmd.ResourceId, cmd.Args);
                    break;
                case "RemoveFromOSDCollection":
                    //schedule a pxe-clear to happen in 5 min.
                    lock (PxeList) PxeList.Add(new PxeClearResource
                    {
                        ResourceId = cmd.ResourceId,
                        When = System.DateTime.Now.AddMinutes(5)
                    });
                    // The PXE clear is queued before the removal, and PollCommandEvents carries it
                    // out once the 5 minutes have passed.
                    CmUtils.RemoveFromCollection(cmd.ResourceId, cmd.Args);
                    break;
                case "SetComputerDescription":
                    AdUtils.SetComputerDescription(cmd.Name, cmd.Args);
                    break;
                case "ClearComputerDescription":
                    AdUtils.ClearComputerDescription(cmd.Name);
                    break;
                case "Custom":
                    RunProc(cmd.Args, cmd.ResourceId, cmd.Name);
                    break;
            }
        }

        private void RunProc(string arg, string resid, string name)
        {
            var exeArg = SplitExeArg(arg, resid);

            Globals.Log.Information($"Attempting to run Custom Command exe: {exeArg.Exe} arguments: {exeArg.Arg.Replace("'", "\"")}");

            // Single quotes in the arguments become double quotes, so the JSON can quote paths
            // without escaping them; the working directory is read from the registry on every
            // start.
            var tmpRun = new ProcessStartInfo
            {
                FileName = exeArg.Exe,
                Arguments = exeArg.Arg.Replace("'", "\""),
                CreateNoWindow = true,
                WorkingDirectory = ScriptFolder
            };

            try
            {
                var procStart = Process.Start(tmpRun);
                // Only the id is kept, for the watchdog; the Process object is disposed at once,
                // which does not end the process.
                lock (RunningProcs) RunningProcs.Add(procStart.Id);
                procStart.Dispose();
            }
            catch (Exception ex)
            {
                // When a start fails, the command line is logged and nothing is tracked.
                Globals.Log.Error($"Failed to run Custom Command exe: {exeArg.Exe} arguments: {exeArg.Arg.Replace("'", "\"")} Error: {ex.Message}");
            }
        }

        private ExeArg SplitExeArg(string arg, string resid)
        {
            var retObj = new ExeArg();
            // The text before the first space is the program, and everything after that space is
            // the arguments.
            var tmpIndex = arg.IndexOf(' ');
            // With no space, the whole string is the program and no %ResourceID% substitution
            // happens.
            if (tmpIndex < 0)
            {
                retObj.Exe = arg.Trim();
                retObj.Arg = string.Empty;
                return retObj;
            }
            retObj.Exe = arg.Substring(0, tmpIndex).Trim();
            // %ResourceID% is replaced without regard to case. Example: cscript.exe 'a.vbs'
            // %resourceid% with resid 16777220 gives Exe cscript.exe and Arg 'a.vbs' 16777220,
            // which RunProc turns into "a.vbs" 16777220.
            retObj.Arg = arg.Remove(0, tmpIndex + 1).Replace("%ResourceID%", resid, StringComparison.InvariantCultureIgnoreCase).Trim();

            return retObj;
        }

        private string ScriptFolder
        {
            get
            {
                // Fallback used when the registry value is missing or cannot be read.
                var retval = @"c:\TSScripts";
                try
                {
                    // OpenSubKey returns null when the key does not exist; the GetValue call then
                    // throws, the catch logs it, and the default folder is kept.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obnotro\RennoVan");
                    object folderObj = key.GetValue("ScriptFolder");
                    key.Dispose();
                    // A key without this value gives null from GetValue, which also keeps the
                    // default.
                    if (folderObj != null)
                    {
                        retval = folderObj.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Globals.Log.Error(ex.Message);
                }

                return retval;
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "ObnotroScriptExecutor";
        }
        #endregion
    }

    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Hands the service to the Service Control Manager; Run returns only after the service
            // stops.
            ServiceBase.Run(new ServiceBase[]
            {
                new RennoVan()
            });
        }
    }
}
