using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PCHealthChecker;
using Xunit;

namespace PCHealthChecker.Tests
{
    /// <summary>
    /// Runs the whole analysis against a WMI repository, an sfc manifest and an event log written
    /// here. These are process-wide settings, so these tests share one class and run one at a time.
    /// </summary>
    public class AnalyzePCTests : IDisposable
    {
        /// <summary>
        /// Headings in the order the report must print them; Section takes the next entry as the
        /// end of the current section, so the order here matters.
        /// </summary>
        private static readonly string[] Headings =
        {
            "--- ANALISI DISCO ---",
            "--- ANALISI RISORSE SISTEMA ---",
            "--- ANALISI BATTERIA ---",
            "--- ANALISI SISTEMA OPERATIVO ---",
            "--- ANALISI DRIVER E DISPOSITIVI ---",
            "RIEPILOGO FINALE"
        };

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it again.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public AnalyzePCTests()
        {
            Directory.CreateDirectory(_dir);
            // Numbers are expected with a dot, as in "40.0%"; the invariant culture keeps that
            // true whatever the machine's culture, both for this thread and for threads that have
            // no culture of their own.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // sfc is the stand-in in stubs/, found on PATH as the start command finds it
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until it reaches the folder that holds stubs.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!;
            }
            var stubs = Path.Combine(folder, "stubs");
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Prepends the stubs folder only when it is not already first, so building one
            // instance per test does not keep lengthening PATH.
            if (!path.StartsWith(stubs + Path.PathSeparator))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            }

            // A protected file and the manifest that lists it
            var file = Write("kernel32.dll", "originale");
            using var sha = SHA256.Create();
            // Lowercase hex of the file's SHA-256; the manifest line pairs it with the file name,
            // separated by two spaces.
            var hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            Environment.SetEnvironmentVariable("SFC_MANIFEST", Write("protected.sha256", $"{hash}  kernel32.dll\n"));
            // Clears an event log location set by an earlier test in this process, so the healthy
            // test does not count those entries.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task AnalyzePCAsync_HealthyMachine_WritesEverySectionInOrder()
        {
            // The expected figures follow from these values: 274877906944 / 1024³ is 256.0 GB; two
            // processors at 30 and 50 average to 40.0%; 16777216 / 1024 / 1024 is 16.0 GB total,
            // and 4194304 free leaves 12.0 GB used, 75.0%. With no Win32_Battery block the desktop
            // message is expected, and one hotfix gives one update.
            UseRepository(@"
[Win32_DiskDrive]
Model=Disco di prova
Size=274877906944
PNPDeviceID=SCSI\DISK&VEN_PROVA\1

[MSStorageDriver_FailurePredictData]
InstanceName=scsi\disk&ven_prova\1_0
VendorSpecific={16,0,5,51,0,100,100,0,0,0,0,0,0,0}

[Win32_Processor]
LoadPercentage=30

[Win32_Processor]
LoadPercentage=50

[Win32_OperatingSystem]
TotalVisibleMemorySize=16777216
FreePhysicalMemory=4194304

[Win32_QuickFixEngineering]
HotFixID=KB5031988

[Win32_PnPEntity]
Name=Tastiera
ConfigManagerErrorCode=0
");

            var report = await new PCAnalyzer().AnalyzePCAsync();

            Assert.StartsWith("=== REPORT SALUTE PC ===", report);
            var disk = Section(report, 0);
            Assert.Contains("Disco: Disco di prova", disk);
            Assert.Contains("Dimensione: 256.0 GB", disk);
            // The SMART record is expected to be found for this drive, even though its
            // InstanceName differs from the PNPDeviceID in case and by a trailing "_0".
            Assert.Contains("Stato SMART: Analisi completata", disk);
            var resources = Section(report, 1);
            Assert.Contains("Utilizzo CPU: 40.0%", resources);
            Assert.Contains("RAM totale: 16.0 GB", resources);
            Assert.Contains("RAM utilizzata: 12.0 GB (75.0%)", resources);
            Assert.Contains("Nessuna batteria rilevata (PC desktop)", Section(report, 2));
            var os = Section(report, 3);
            Assert.Contains("Integrità sistema: OK", os);
            Assert.Contains("Eventi critici: Nessuno negli ultimi 7 giorni", os);
            Assert.Contains("Aggiornamenti installati: 1", os);
            Assert.Contains("Tutti i dispositivi funzionano correttamente", Section(report, 4));
            Assert.Contains("✅ Nessun problema critico rilevato!", Section(report, 5));
        }

        [Fact]
        public async Task AnalyzePCAsync_FaultyMachine_ListsEveryProblemAndRecommendation()
        {
            // A total of 8388608 with 1048576 free gives 7 of 8 GB used, 87.5%. The second drive
            // has no MSStorageDriver_FailurePredictData block. With no Win32_QuickFixEngineering
            // block there are zero updates. Tastiera has code 0 and must not be listed.
            UseRepository(@"
[Win32_DiskDrive]
Model=Disco usurato
PNPDeviceID=IDE\DISCO_USURATO\1

[MSStorageDriver_FailurePredictData]
InstanceName=IDE\DISCO_USURATO\1_0
VendorSpecific={16,0,9,50,0,99,99,7,0,0,0,0,0,0,5,51,0,90,90,44,1,0,0,0,0,0}

[Win32_DiskDrive]
Model=Disco senza SMART
PNPDeviceID=IDE\DISCO_SENZA_SMART\1

[Win32_Processor]
LoadPercentage=95

[Win32_OperatingSystem]
TotalVisibleMemorySize=8388608
FreePhysicalMemory=1048576

[Win32_Battery]
EstimatedChargeRemaining=12
BatteryStatus=1

[Win32_PnPEntity]
Name=Scheda di rete
ConfigManagerErrorCode=22

[Win32_PnPEntity]
Name=Tastiera
ConfigManagerErrorCode=0
");
            // A protected file has changed since the manifest was written
            Write("kernel32.dll", "modificato");
            // The System log holds an Error from today and a Warning
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_dir, "eventlog"));
            // With the local event log type, this source and its entries are kept under the test
            // folder and not in a system log.
            EventLog.CreateEventSource("PCHealthCheckerTest", "System");
            EventLog.WriteEntry("PCHealthCheckerTest", "Disco non pronto", EventLogEntryType.Error);
            // Only the Error entry is expected to count, which gives one critical event; the
            // Warning is not counted.
            EventLog.WriteEntry("PCHealthCheckerTest", "Tempo di risposta lento", EventLogEntryType.Warning);

            var report = await new PCAnalyzer().AnalyzePCAsync();

            var disk = Section(report, 0);
            // The drive without a SMART record must print its name, an unknown size and an
            // indented "Dati non disponibili" on consecutive lines.
            Assert.Contains(string.Join(Environment.NewLine, "Disco: Disco senza SMART", "Dimensione: Dimensione sconosciuta", "  Stato SMART: Dati non disponibili"), disk);
            Assert.Contains("Batteria: 12% carica", Section(report, 2));
            var os = Section(report, 3);
            Assert.Contains("Integrità sistema: Problemi rilevati", os);
            Assert.Contains("Eventi critici negli ultimi 7 giorni: 1", os);
            Assert.Contains("Aggiornamenti installati: 0", os);
            var devices = Section(report, 4);
            Assert.Contains("Dispositivi con problemi: 1", devices);
            Assert.Contains("  - Scheda di rete (Errore: 22)", devices);
            Assert.DoesNotContain("Tastiera", devices);
            var summary = Section(report, 5);
            // The first line and the next seven bullets are the problems: one each for disk, CPU,
            // RAM, battery, integrity, events and devices. The remaining bullets are
            // recommendations. Each line is checked on its own, so their order is not asserted.
            foreach (var line in new[]
            {
                "7 problema/i rilevato/i:",
                "• Disco con 300 settori riallocati",
                "• Utilizzo CPU elevato: 95.0%",
                "• Utilizzo RAM elevato: 87.5%",
                "• Batteria scarica: 12%",
                "• Problemi di integrità del sistema rilevati",
                "• 1 eventi critici rilevati",
                "• 1 dispositivi con problemi rilevati",
                "• Settori riallocati rilevati: considerare la sostituzione del disco",
                "• CPU sotto carico: verificare processi in background",
                "• RAM sotto pressione: chiudere applicazioni non necessarie",
                "• Batteria scarica: collegare il caricatore",
                "• Eseguire 'sfc /scannow' come amministratore",
                "• Verificare il Visualizzatore eventi per dettagli",
                "• Verificare Gestione dispositivi per aggiornare driver",
                "• Verificare se sono disponibili aggiornamenti di Windows"
            })
            {
                Assert.Contains(line, summary);
            }
        }

        [Fact]
        public async Task AnalyzePCAsync_WithoutWmi_ReportsErrorsAndProblems()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);

            var report = await new PCAnalyzer().AnalyzePCAsync();

            Assert.Contains("Errore nell'analisi del disco: ", Section(report, 0));
            // CPU load is expected as 0.0%, not as an error message.
            Assert.Contains("Utilizzo CPU: 0.0%", Section(report, 1));
            Assert.Contains("Errore analisi batteria: ", Section(report, 2));
            // In the operating system section, the update count is the part expected to report an
            // error.
            Assert.Contains("Errore controllo aggiornamenti: ", Section(report, 3));
            Assert.Contains("Errore analisi dispositivi: ", Section(report, 4));
            var summary = Section(report, 5);
            Assert.Contains("• Impossibile analizzare lo stato del disco", summary);
            Assert.Contains("• Impossibile analizzare i dispositivi", summary);
        }

        /// <summary>
        /// Creates or overwrites a file in this test's folder and returns its full path.
        /// </summary>
        private string Write(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private void UseRepository(string text)
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Write("wmi-repository.txt", text));
        }

        // The text under Headings[index], up to the next heading; each heading must come after the one before
        private static string Section(string report, int index)
        {
            // The ordinal search does not depend on the current culture.
            var start = report.IndexOf(Headings[index], StringComparison.Ordinal);
            Assert.True(start >= 0, $"Manca {Headings[index]}");
            // The last heading's section runs to the end of the report.
            var end = index + 1 < Headings.Length ? report.IndexOf(Headings[index + 1], StringComparison.Ordinal) : report.Length;
            // This also fails when the next heading is missing, because IndexOf then returns -1.
            Assert.True(end > start, $"{Headings[index]} non precede la sezione successiva");
            return report.Substring(start, end - start);
        }
    }
}
