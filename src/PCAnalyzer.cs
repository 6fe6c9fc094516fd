/*
 * Builds a plain-text health report for the local Windows machine. It queries WMI, DriveInfo, the
 * System event log and the sfc tool. AnalyzePCAsync resets the shared state and writes a header.
 * It then runs each section in a fixed order, and each section appends its lines to one
 * StringBuilder. Sections also record entries in two shared lists, problems and recommendations,
 * and the final summary is built from them. Most sections catch their own exceptions and write an
 * error line, so one failing check does not stop the rest. An instance must not run two analyses
 * at once, because all of them would write into the same builder and lists.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;

namespace PCHealthChecker
{
    public class PCAnalyzer
    {
        /// <summary>
        /// Shared by every analysis method for one run: the report text and the problem and
        /// recommendation entries that the final summary lists.
        /// </summary>
        private readonly StringBuilder _reportBuilder;
        private readonly List<string> _problems;
        private readonly List<string> _recommendations;

        public PCAnalyzer()
        {
            _reportBuilder = new StringBuilder();
            _problems = new List<string>();
            _recommendations = new List<string>();
        }

        /// <summary>
        /// Clearing all three first lets one instance be reused: a second call starts from an empty
        /// report instead of appending to the previous one.
        /// </summary>
        public async Task<string> AnalyzePCAsync()
        {
            _reportBuilder.Clear();
            _problems.Clear();
            _recommendations.Clear();

            AddReportHeader();

            // Run the analysis sections one after another: all write to one report, so each
            // section's lines stay under its own heading
            await AnalyzeDiskHealthAsync();
            await AnalyzeSystemResourcesAsync();
            await AnalyzeBatteryStatusAsync();
            await AnalyzeOperatingSystemAsync();
            await AnalyzeDriversAndDevicesAsync();

            // Final summary
            AddFinalSummary();

            // This runs only after every section and the summary, so all of them are included.
            return _reportBuilder.ToString();
        }

        private void AddReportHeader()
        {
            _reportBuilder.AppendLine("=== REPORT SALUTE PC ===");
            // The header and the closing line of the summary each read DateTime.Now separately, so
            // they show when the run started and when it finished.
            _reportBuilder.AppendLine($"Data e ora: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            _reportBuilder.AppendLine($"Sistema operativo: {Environment.OSVersion}");
            _reportBuilder.AppendLine($"Nome computer: {Environment.MachineName}");
            _reportBuilder.AppendLine(new string('=', 50));
            _reportBuilder.AppendLine();
        }

        /// <summary>
        /// The section header is written before the try, so it appears even if the WMI query fails.
        /// An exception on any drive ends the loop, so drives after it are not reported.
        /// </summary>
        private async Task AnalyzeDiskHealthAsync()
        {
            _reportBuilder.AppendLine("--- ANALISI DISCO ---");
            
            try
            {
                // Check disk readiness
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                var drives = searcher.Get();
                
                foreach (ManagementObject drive in drives)
                {
                    var model = drive["Model"]?.ToString() ?? "Disco sconosciuto";
                    var size = drive["Size"]?.ToString() ?? "Dimensione sconosciuta";
                    
                    _reportBuilder.AppendLine($"Disco: {model}");
                    // WMI returns Size as a string; when it parses, it is formatted, e.g.
                    // 500107862016 bytes becomes "465.8 GB". Otherwise the raw text or the
                    // fallback is printed.
                    _reportBuilder.AppendLine($"Dimensione: {(long.TryParse(size, out long sizeBytes) ? FormatBytes(sizeBytes) : size)}");
                    
                    // Try to get SMART data
                    await AnalyzeSmartDataAsync(drive);
                    
                    _reportBuilder.AppendLine();
                }
            }
            catch (Exception ex)
            {
                // This failure counts as a problem in the summary, unlike the per-drive SMART
                // errors, which only write a report line.
                _reportBuilder.AppendLine($"Errore nell'analisi del disco: {ex.Message}");
                _problems.Add("Impossibile analizzare lo stato del disco");
            }
        }

        /// <summary>
        /// Turns the attribute table from GetSmartDataAsync into report lines. Only the
        /// reallocated-sector count is checked, and any value above 0 adds both a problem and a
        /// recommendation.
        /// </summary>
        private async Task AnalyzeSmartDataAsync(ManagementObject drive)
        {
            try
            {
                var smartData = await GetSmartDataAsync(drive);
                
                // A non-null but empty dictionary also counts as "completed": the drive matched a
                // WMI instance but had no attribute 5 in its table.
                if (smartData != null)
                {
                    _reportBuilder.AppendLine($"  Stato SMART: Analisi completata");
                    
                    // Check for critical SMART attributes
                    if (smartData.ContainsKey("ReallocatedSectors"))
                    {
                        var reallocated = smartData["ReallocatedSectors"];
                        if (reallocated > 0)
                        {
                            _problems.Add($"Disco con {reallocated} settori riallocati");
                            _recommendations.Add("Settori riallocati rilevati: considerare la sostituzione del disco");
                        }
                    }
                }
                else
                {
                    _reportBuilder.AppendLine($"  Stato SMART: Dati non disponibili");
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"  Errore lettura SMART: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the drive's SMART attribute table through WMI. The MSStorageDriver_FailurePredictData
        /// instance whose InstanceName begins with the drive's PNPDeviceID holds it in VendorSpecific:
        /// from byte 2, entries of 12 bytes, byte 0 the attribute id, the raw value little-endian from
        /// byte 5.
        /// </summary>
        private async Task<Dictionary<string, int>?> GetSmartDataAsync(ManagementObject drive)
        {
            try
            {
                // The WMI queries run on a thread-pool thread. This method returns null when the
                // drive has no PNPDeviceID, when no instance matches, or when any exception is
                // thrown.
                return await Task.Run(() => {
                    var pnpDeviceId = drive["PNPDeviceID"]?.ToString();
                    if (string.IsNullOrEmpty(pnpDeviceId))
                        return null;

                    using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSStorageDriver_FailurePredictData");
                    foreach (ManagementObject predictData in searcher.Get())
                    {
                        var instanceName = predictData["InstanceName"]?.ToString();
                        // Instances are matched by prefix because InstanceName extends the drive's
                        // PNPDeviceID; the comparison ignores case. An instance without a byte[]
                        // VendorSpecific is skipped, not treated as an error.
                        if (instanceName == null || !instanceName.StartsWith(pnpDeviceId, StringComparison.OrdinalIgnoreCase)
                            || !(predictData["VendorSpecific"] is byte[] vendorSpecific))
                            continue;

                        var smartData = new Dictionary<string, int>();
                        // The condition requires a whole 12-byte entry; e.g. a 362-byte array
                        // gives entries at 2, 14, …, 350, which is 30 entries, and any trailing
                        // partial entry is ignored.
                        for (int i = 2; i + 12 <= vendorSpecific.Length; i += 12)
                        {
                            // Attribute 5 is the reallocated sector count
                            if (vendorSpecific[i] == 5)
                            {
                                // BitConverter reads four bytes in the machine's byte order. If
                                // attribute 5 appears more than once, the last entry wins.
                                smartData["ReallocatedSectors"] = BitConverter.ToInt32(vendorSpecific, i + 5);
                            }
                        }
                        // Returns on the first matching instance; later instances in the query
                        // result are not examined.
                        return smartData;
                    }

                    // Return null if SMART data is not available
                    return null;
                });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// CPU, RAM and disk usage each catch their own exceptions and write only a report line, so
        /// one failing does not stop the next.
        /// </summary>
        private async Task AnalyzeSystemResourcesAsync()
        {
            _reportBuilder.AppendLine("--- ANALISI RISORSE SISTEMA ---");
            
            try
            {
                await AnalyzeCPUAsync();
                await AnalyzeRAMAsync();
                await AnalyzeDiskUsageAsync();
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore nell'analisi delle risorse: {ex.Message}");
                _problems.Add("Impossibile analizzare le risorse di sistema");
            }
        }

        private async Task AnalyzeCPUAsync()
        {
            try
            {
                var cpuUsage = await GetCPUUsageAsync();
                _reportBuilder.AppendLine($"Utilizzo CPU: {cpuUsage:F1}%");
                
                // The check is strictly above 80, so exactly 80.0% is not flagged. A WMI failure
                // yields 0, which reads as idle.
                if (cpuUsage > 80)
                {
                    _problems.Add($"Utilizzo CPU elevato: {cpuUsage:F1}%");
                    _recommendations.Add("CPU sotto carico: verificare processi in background");
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore lettura CPU: {ex.Message}");
            }
        }

        /// <summary>
        /// Averages LoadPercentage over all Win32_Processor instances, e.g. two sockets at 30 and
        /// 50 give 40. It returns 0 when none parse or the query throws.
        /// </summary>
        private async Task<float> GetCPUUsageAsync()
        {
            return await Task.Run(() => {
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
                    var processors = searcher.Get();
                    float totalUsage = 0;
                    int count = 0;
                    
                    foreach (ManagementObject processor in processors)
                    {
                        var load = processor["LoadPercentage"]?.ToString();
                        if (!string.IsNullOrEmpty(load) && float.TryParse(load, out float cpuLoad))
                        {
                            totalUsage += cpuLoad;
                            count++;
                        }
                    }
                    
                    return count > 0 ? totalUsage / count : 0;
                }
                catch
                {
                    return 0;
                }
            });
        }

        private async Task AnalyzeRAMAsync()
        {
            try
            {
                // On any failure GetRAMInfoAsync returns zeros, so the report shows "0.0 B" and
                // 0.0% and no problem is added.
                var (totalRam, usedRam, usedPercent) = await GetRAMInfoAsync();
                _reportBuilder.AppendLine($"RAM totale: {FormatBytes(totalRam)}");
                _reportBuilder.AppendLine($"RAM utilizzata: {FormatBytes(usedRam)} ({usedPercent:F1}%)");
                
                if (usedPercent > 85)
                {
                    _problems.Add($"Utilizzo RAM elevato: {usedPercent:F1}%");
                    _recommendations.Add("RAM sotto pressione: chiudere applicazioni non necessarie");
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore lettura RAM: {ex.Message}");
            }
        }

        private async Task<(long totalRam, long usedRam, float usedPercent)> GetRAMInfoAsync()
        {
            // Uses only the first Win32_OperatingSystem instance whose two values both parse.
            return await Task.Run(() => {
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
                    var os = searcher.Get();
                    
                    foreach (ManagementObject obj in os)
                    {
                        var totalStr = obj["TotalVisibleMemorySize"]?.ToString();
                        var freeStr = obj["FreePhysicalMemory"]?.ToString();
                        
                        if (long.TryParse(totalStr, out long totalKb) && long.TryParse(freeStr, out long freeKb))
                        {
                            // WMI gives kilobytes. For example 16777216 KB total and 4194304 KB
                            // free become 17179869184 and 4294967296 bytes, so used is 12 GB and
                            // usedPercent is 75.
                            var totalRam = totalKb * 1024;
                            var freeRam = freeKb * 1024;
                            var usedRam = totalRam - freeRam;
                            var usedPercent = (float)usedRam / totalRam * 100;
                            
                            return (totalRam, usedRam, usedPercent);
                        }
                    }
                    
                    return (0, 0, 0);
                }
                catch
                {
                    return (0, 0, 0);
                }
            });
        }

        /// <summary>
        /// Contains no await, so it runs synchronously on the calling thread; each ready drive gets
        /// its own usage lines.
        /// </summary>
        private async Task AnalyzeDiskUsageAsync()
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                foreach (var drive in drives)
                {
                    // Drives that are not ready, such as an empty optical drive, are skipped;
                    // reading their sizes would throw.
                    if (drive.IsReady)
                    {
                        var totalSize = drive.TotalSize;
                        var freeSpace = drive.AvailableFreeSpace;
                        var usedSpace = totalSize - freeSpace;
                        // Uses AvailableFreeSpace, the space free to the current user, so the used
                        // figure can include quota-limited space. For example 1000 GB total and 80
                        // GB available give 92.0%, which passes the 90% threshold.
                        var usedPercent = (float)usedSpace / totalSize * 100;
                        
                        _reportBuilder.AppendLine($"Disco {drive.Name}: {usedPercent:F1}% utilizzato");
                        _reportBuilder.AppendLine($"  Spazio libero: {FormatBytes(freeSpace)}");
                        
                        if (usedPercent > 90)
                        {
                            _problems.Add($"Disco {drive.Name} quasi pieno: {usedPercent:F1}%");
                            _recommendations.Add($"Disco {drive.Name} pieno: liberare spazio");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore analisi utilizzo disco: {ex.Message}");
            }
        }

        /// <summary>
        /// A desktop with no Win32_Battery instances gets one line and returns early; on a laptop
        /// each battery gets its own line.
        /// </summary>
        private async Task AnalyzeBatteryStatusAsync()
        {
            _reportBuilder.AppendLine("--- ANALISI BATTERIA ---");
            
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Battery");
                var batteries = searcher.Get();
                
                if (batteries.Count == 0)
                {
                    _reportBuilder.AppendLine("Nessuna batteria rilevata (PC desktop)");
                    return;
                }
                
                foreach (ManagementObject battery in batteries)
                {
                    var charge = battery["EstimatedChargeRemaining"]?.ToString();
                    var status = battery["BatteryStatus"]?.ToString();
                    
                    // A null charge prints as an empty value before "%"; the threshold check below
                    // then fails to parse it and adds nothing.
                    _reportBuilder.AppendLine($"Batteria: {charge}% carica");
                    
                    if (int.TryParse(charge, out int chargeLevel) && chargeLevel < 20)
                    {
                        _problems.Add($"Batteria scarica: {chargeLevel}%");
                        _recommendations.Add("Batteria scarica: collegare il caricatore");
                    }
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore analisi batteria: {ex.Message}");
            }
        }

        /// <summary>
        /// The three checks run in order. Each has its own catch, so one failing does not stop the
        /// next.
        /// </summary>
        private async Task AnalyzeOperatingSystemAsync()
        {
            _reportBuilder.AppendLine("--- ANALISI SISTEMA OPERATIVO ---");
            
            try
            {
                await CheckSystemIntegrityAsync();
                await CheckCriticalEventsAsync();
                await CheckWindowsUpdatesAsync();
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore analisi sistema operativo: {ex.Message}");
                _problems.Add("Impossibile analizzare il sistema operativo");
            }
        }

        /// <summary>
        /// Runs sfc /verifyonly hidden and captures all its output. Exceptions from Process.Start,
        /// such as a missing executable, go to the catch and add only a report line.
        /// </summary>
        private async Task CheckSystemIntegrityAsync()
        {
            try
            {
                var result = await Task.Run(() => {
                    using var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "sfc",
                            Arguments = "/verifyonly",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            // sfc writes UTF-16 when its output is redirected
                            StandardOutputEncoding = Encoding.Unicode,
                            CreateNoWindow = true
                        }
                    };
                    process.Start();
                    // Reading all output before WaitForExit keeps the child from blocking on a
                    // full output pipe while this side waits for it to exit.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                });

                // The check is an exact match on that English sentence, so any other output,
                // including empty or localized text, is reported as a problem.
                if (result.Contains("Windows Resource Protection did not find any integrity violations"))
                {
                    _reportBuilder.AppendLine("Integrità sistema: OK");
                }
                else
                {
                    _reportBuilder.AppendLine("Integrità sistema: Problemi rilevati");
                    _problems.Add("Problemi di integrità del sistema rilevati");
                    _recommendations.Add("Eseguire 'sfc /scannow' come amministratore");
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore verifica integrità: {ex.Message}");
            }
        }

        /// <summary>
        /// Scans the entire System log on a worker thread and keeps only Error-type entries, not
        /// Warning or Critical ones. Only their count reaches the report.
        /// </summary>
        private async Task CheckCriticalEventsAsync()
        {
            try
            {
                var criticalEvents = await Task.Run(() => {
                    var events = new List<string>();
                    using var eventLog = new EventLog("System");
                    
                    foreach (EventLogEntry entry in eventLog.Entries)
                    {
                        if (entry.EntryType == EventLogEntryType.Error)
                        {
                            // Get entries from last 7 days
                            if (entry.TimeGenerated > DateTime.Now.AddDays(-7))
                            {
                                events.Add($"{entry.TimeGenerated:dd/MM/yyyy HH:mm} - {entry.Source}: {entry.Message}");
                            }
                        }
                    }
                    return events;
                });
                
                if (criticalEvents.Count > 0)
                {
                    _reportBuilder.AppendLine($"Eventi critici negli ultimi 7 giorni: {criticalEvents.Count}");
                    _problems.Add($"{criticalEvents.Count} eventi critici rilevati");
                    _recommendations.Add("Verificare il Visualizzatore eventi per dettagli");
                }
                else
                {
                    _reportBuilder.AppendLine("Eventi critici: Nessuno negli ultimi 7 giorni");
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore controllo eventi: {ex.Message}");
            }
        }

        /// <summary>
        /// Counts the installed hotfixes that WMI lists. A count of zero adds a recommendation but
        /// no problem.
        /// </summary>
        private async Task CheckWindowsUpdatesAsync()
        {
            try
            {
                // This is a simplified check - in reality, you would use the Windows Update API
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_QuickFixEngineering");
                var updates = searcher.Get();
                
                var updateCount = updates.Count;
                _reportBuilder.AppendLine($"Aggiornamenti installati: {updateCount}");
                
                // Because AddFinalSummary prints recommendations only when at least one problem
                // exists, this recommendation appears only if some other check also found a
                // problem.
                if (updateCount == 0)
                {
                    _recommendations.Add("Verificare se sono disponibili aggiornamenti di Windows");
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore controllo aggiornamenti: {ex.Message}");
            }
        }

        /// <summary>
        /// The WQL filter returns only devices with a nonzero ConfigManagerErrorCode. The count and
        /// the per-device lines come from the same result collection.
        /// </summary>
        private async Task AnalyzeDriversAndDevicesAsync()
        {
            _reportBuilder.AppendLine("--- ANALISI DRIVER E DISPOSITIVI ---");
            
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
                var problemDevices = searcher.Get();
                
                var problemCount = problemDevices.Count;
                _reportBuilder.AppendLine($"Dispositivi con problemi: {problemCount}");
                
                if (problemCount > 0)
                {
                    _problems.Add($"{problemCount} dispositivi con problemi rilevati");
                    _recommendations.Add("Verificare Gestione dispositivi per aggiornare driver");
                    
                    // Each device with a problem is listed with its name and numeric error code; a
                    // null name falls back to a placeholder.
                    foreach (ManagementObject device in problemDevices)
                    {
                        var name = device["Name"]?.ToString() ?? "Dispositivo sconosciuto";
                        var errorCode = device["ConfigManagerErrorCode"]?.ToString() ?? "0";
                        _reportBuilder.AppendLine($"  - {name} (Errore: {errorCode})");
                    }
                }
                else
                {
                    _reportBuilder.AppendLine("Tutti i dispositivi funzionano correttamente");
                }
            }
            catch (Exception ex)
            {
                _reportBuilder.AppendLine($"Errore analisi dispositivi: {ex.Message}");
                _problems.Add("Impossibile analizzare i dispositivi");
            }
        }

        /// <summary>
        /// Writes the closing section from the shared lists: a success message if no problems were
        /// recorded, otherwise every problem followed by every recommendation, in the order the
        /// checks added them.
        /// </summary>
        private void AddFinalSummary()
        {
            _reportBuilder.AppendLine();
            _reportBuilder.AppendLine(new string('=', 50));
            _reportBuilder.AppendLine("RIEPILOGO FINALE");
            _reportBuilder.AppendLine(new string('=', 50));
            
            if (_problems.Count == 0)
            {
                _reportBuilder.AppendLine("✅ Nessun problema critico rilevato!");
                _reportBuilder.AppendLine("Il tuo PC sembra essere in buono stato.");
            }
            else
            {
                _reportBuilder.AppendLine($"⚠\uFE0F  {_problems.Count} problema/i rilevato/i:");
                foreach (var problem in _problems)
                {
                    _reportBuilder.AppendLine($"  • {problem}");
                }
                
                _reportBuilder.AppendLine();
                _reportBuilder.AppendLine("💡 RACCOMANDAZIONI:");
                // Problems and recommendations are not paired one-to-one: the "Impossibile
                // analizzare…" problems add no recommendation, and the updates check adds a
                // recommendation without a problem.
                foreach (var recommendation in _recommendations)
                {
                    _reportBuilder.AppendLine($"  • {recommendation}");
                }
            }
            
            _reportBuilder.AppendLine();
            _reportBuilder.AppendLine($"Report generato il: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        }

        /// <summary>
        /// Writes the report as UTF-8 to the path it is given, the one chosen in the save dialog.
        /// Failures are rethrown as Exception with an Italian prefix.
        /// </summary>
        public async Task SaveReportToFileAsync(string report, string filePath)
        {
            try
            {
                // The false argument overwrites any existing file. Encoding.UTF8 writes a
                // byte-order mark at the start of the file.
                using var writer = new StreamWriter(filePath, false, Encoding.UTF8);
                await writer.WriteAsync(report);
            }
            catch (Exception ex)
            {
                // Only the original message is kept; the original exception type and stack trace
                // are not passed on.
                throw new Exception($"Errore nel salvataggio del report: {ex.Message}");
            }
        }

        /// <summary>
        /// Divides by 1024 while the next step would round to at least 1. For example 600 B becomes
        /// 0.6 KB, because 600/1024 ≈ 0.59 rounds to 1. Decimal Math.Round rounds halves to even,
        /// so 512 B (exactly 0.5) stays "512.0 B", while 513 B becomes "0.5 KB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            decimal value = bytes;
            
            while (Math.Round(value / 1024) >= 1)
            {
                value /= 1024;
                i++;
            }
            
            return $"{value:n1} {units[i]}";
        }
    }
}
