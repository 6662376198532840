/*
 * Drives ValvaTo_BSU through the T24STUB entry points of the module library, which set the
 * module's id, value and error flag, whether it sends and answers, and report whether the port is
 * open. The constructor resets these before each test, and each test then builds a meter, reads
 * from it or sees it fail, and checks the port state afterwards. A module error or a refused
 * pairing is expected as IOException, and a module that stops sending as TimeoutException.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace Meters.Tests
{
    /// <summary>
    /// Through the stand-in T24 driver (stubs/T24AdvDrv64), whose module these calls set
    /// </summary>
    public class ValvaToBsuTests
    {
        private const int ModuleId = 0x1234AB, DataTag = 0x77;

        /// <summary>
        /// These entry points live in the same library the meter loads, so the values set here are
        /// what the meter reads.
        /// </summary>
        [DllImport(ValvaTo.DLLModule.DLL_FILE_NAME)] private static extern void T24STUB_SETMODULEID(int id);
        [DllImport(ValvaTo.DLLModule.DLL_FILE_NAME)] private static extern void T24STUB_SETMODULEVALUE(float value);
        [DllImport(ValvaTo.DLLModule.DLL_FILE_NAME)] private static extern void T24STUB_SETMODULEERROR(byte error);
        [DllImport(ValvaTo.DLLModule.DLL_FILE_NAME)] private static extern void T24STUB_SETMODULESENDING(byte on);
        [DllImport(ValvaTo.DLLModule.DLL_FILE_NAME)] private static extern void T24STUB_SETMODULEANSWERING(byte on);
        [DllImport(ValvaTo.DLLModule.DLL_FILE_NAME)] private static extern int T24STUB_ISPORTOPEN();

        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the module before every test;
        /// the test that switches sending off switches it back on itself.
        /// </summary>
        public ValvaToBsuTests()
        {
            T24STUB_SETMODULEID(ModuleId);
            T24STUB_SETMODULEVALUE(1.5f);
            T24STUB_SETMODULEERROR(0);
            T24STUB_SETMODULEANSWERING(1);
        }

        [Fact]
        public async Task PairsWithTheModuleAndReadsIt()
        {
            var meter = new ValvaTo_BSU(ModuleId, DataTag);
            // The serial number is the module id in hex digits, so 0x1234AB gives 1234AB.
            Assert.Equal("1234AB", meter.SerialNumber);
            Assert.Equal(new List<double> { 1.5 }, await meter.ReadNetValueAsync());
            T24STUB_SETMODULEVALUE(2.25f);
            Assert.Equal(new List<double> { 2.25 }, await meter.ReadNetValueAsync());

            // Taring at 2.25 makes a value of 3 read 3 − 2.25 = 0.75.
            meter.Tare();
            T24STUB_SETMODULEVALUE(3f);
            Assert.Equal(new List<double> { 0.75 }, await meter.ReadNetValueAsync());

            meter.Dispose();
            // Dispose must close the port the meter opened.
            Assert.Equal(0, T24STUB_ISPORTOPEN());
        }

        [Fact]
        public async Task ReportsTheModulesErrorAndItsSilence()
        {
            using var meter = new ValvaTo_BSU(ModuleId, DataTag);
            T24STUB_SETMODULEERROR(1);
            await Assert.ThrowsAsync<IOException>(() => meter.ReadNetValueAsync());
            T24STUB_SETMODULEERROR(0);

            T24STUB_SETMODULESENDING(0);
            // With sending off the read ends in TimeoutException, and WaitAsync bounds the next
            // read to 10 s so that a read that never resumes fails the test instead of hanging it.
            await Assert.ThrowsAsync<TimeoutException>(() => meter.ReadNetValueAsync());
            T24STUB_SETMODULESENDING(1);
            Assert.Equal(new List<double> { 1.5 }, await meter.ReadNetValueAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void RefusesAModuleItCannotPairOrResume()
        {
            // A module id one off the served one cannot pair, and a module that does not answer
            // cannot resume; each failure names its step in the message and leaves the port
            // closed.
            var error = Assert.Throws<IOException>(() => new ValvaTo_BSU(ModuleId + 1, DataTag));
            Assert.Contains("PAIR", error.Message);
            Assert.Equal(0, T24STUB_ISPORTOPEN());

            T24STUB_SETMODULEANSWERING(0);
            error = Assert.Throws<IOException>(() => new ValvaTo_BSU(ModuleId, DataTag));
            Assert.Contains("RESUME", error.Message);
            Assert.Equal(0, T24STUB_ISPORTOPEN());
        }
    }
}
