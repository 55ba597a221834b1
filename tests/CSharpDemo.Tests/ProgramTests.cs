/*
 * Launches the built program as a child process with its output redirected, hands it a section
 * file path through the environment, and checks what it prints line by line. Each test first
 * writes the section line, then reads output up to an expected marker and asserts on the lines
 * gathered, before requiring a clean exit. Dispose kills any child still running and removes the
 * temporary directory.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace CSharpDemo.Tests
{
    // Runs the built program as its users do, on the stand-ins in stubs/, with a section file of
    // the test's own playing the time service.
    public class ProgramTests : IDisposable
    {
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temporary
        /// directory; the file itself exists only once Start or a test writes it.
        /// </summary>
        readonly string Section = Path.Combine(Directory.CreateTempSubdirectory().FullName, "section");
        Process Child;

        void Start(string line = null)
        {
            if (line != null)
            {
                // Written before launch so the program sees the section from its first read.
                File.WriteAllText(Section, line);
            }
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "CSharpDemo.dll"))
            {
                RedirectStandardOutput = true
            };
            // Makes the dynamic loader search the stubs directory for native libraries.
            info.Environment["LD_LIBRARY_PATH"] = Stubs;
            info.Environment["DTH_SECTION"] = Section;
            Child = Process.Start(info);
        }

        // The lines the program prints up to and including the first that contains text.
        List<string> ReadTo(string text)
        {
            var lines = new List<string>();
            do
            {
                // WaitAsync throws a TimeoutException if no line arrives within Limit, and a null
                // line (end of output) is turned into a test failure.
                lines.Add(Child.StandardOutput.ReadLineAsync().WaitAsync(Limit).GetAwaiter().GetResult()
                    ?? throw new Xunit.Sdk.XunitException("the program ended before printing " + text));
            }
            while (!lines[^1].Contains(text));
            return lines;
        }

        void AssertExitsCleanly()
        {
            Assert.True(Child.WaitForExit(Limit), "the program did not end");
            Assert.Equal(0, Child.ExitCode);
        }

        public void Dispose()
        {
            Child?.Kill();
            Directory.Delete(Path.GetDirectoryName(Section), true);
        }

        [Fact]
        public void WithoutSectionTheNotifyHandleFailsWithError2()
        {
            Start();
            ReadTo("Unable to obtain notify handle; error 2");
            AssertExitsCleanly();
        }

        [Fact]
        public void SamplesCarryTheServiceOffsetThenTheStatus()
        {
            const long offset = -123456789012;
            Start("1 1 3 " + offset);
            var lines = ReadTo("Status = ");
            var samples = lines.Select(l => Regex.Match(l, @"^OS=(-?\d+):(-?\d+)   DT=(-?\d+):(-?\d+) - high resolution$"))
                .Where(m => m.Success).ToList();
            Assert.Equal(25, samples.Count);
            foreach (var m in samples)
            {
                // Rebuilds a 64-bit value from a signed high part and a low part read as unsigned,
                // e.g. 1:-1 gives (1 << 32) + 4294967295 = 8589934591.
                long Ticks(int half) => (long.Parse(m.Groups[half].Value) << 32) + (uint)int.Parse(m.Groups[half + 1].Value);
                // DT minus OS must equal the offset given as the section's fourth field, allowing
                // up to 1,000,000 of drift.
                Assert.InRange(Ticks(3) - Ticks(1) - offset, 0, 1_000_000);
            }
            Assert.Equal("Status = Synchronized", lines[^1]);
        }

        [Fact]
        public void EachSignalShowsTheNewStatusUntilTheSectionIsGone()
        {
            Start("1 1 3 0");
            ReadTo("Status = Synchronized");
            // Overwriting the section while the program runs must yield a new status line.
            File.WriteAllText(Section, "1 1 4 0");
            ReadTo("Status = Not synchronized");
            File.Delete(Section);
            ReadTo("error = 2");
            // ReadTo("") stops at the first line, since every string contains the empty string, so
            // this checks the single line after the error.
            Assert.StartsWith("The shared memory section was not found", ReadTo("")[0]);
            AssertExitsCleanly();
        }

        [Theory]
        [InlineData("1 0 3 0", 1062, "service isn't running.")]
        [InlineData("2 1 3 0", 10, "version is not compatible.")]
        public void AnUnusableSectionIsExplained(string line, int error, string reason)
        {
            Start(line);
            var lines = ReadTo("error = ");
            // With an unusable section, the 25 samples carry the system resolution tag instead of
            // high resolution.
            Assert.Equal(25, lines.Count(l => l.EndsWith(" - system resolution")));
            Assert.EndsWith("error = " + error, lines[^1]);
            Assert.EndsWith(reason, ReadTo("")[0]);
            AssertExitsCleanly();
        }
    }
}
