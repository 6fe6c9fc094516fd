/*
 * Calls PCAnalyzer.SaveReportToFileAsync and checks both outcomes. A path whose folder exists must
 * receive the report text byte for byte as UTF-8, including accented letters and an emoji. A path
 * whose folder is missing must fail with an Exception whose message is in Italian.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using PCHealthChecker;
using Xunit;

namespace PCHealthChecker.Tests
{
    public class SaveReportTests
    {
        [Fact]
        public async Task SaveReportToFileAsync_WritesReportAsUtf8ToGivenPath()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A file name with a space checks that the path is used as given.
            var path = Path.Combine(dir, "mio report.txt");
            var report = "=== REPORT SALUTE PC ===\nIntegrità sistema: OK\n✅ Nessun problema critico rilevato!\n";

            await new PCAnalyzer().SaveReportToFileAsync(report, path);

            Assert.Equal(report, File.ReadAllText(path, Encoding.UTF8));
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task SaveReportToFileAsync_MissingFolder_ThrowsItalianError()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "report.txt");

            // ThrowsAsync<Exception> passes only when the thrown type is exactly Exception, not a
            // subclass such as DirectoryNotFoundException.
            var ex = await Assert.ThrowsAsync<Exception>(() => new PCAnalyzer().SaveReportToFileAsync("report", path));

            Assert.StartsWith("Errore nel salvataggio del report", ex.Message);
        }
    }
}
