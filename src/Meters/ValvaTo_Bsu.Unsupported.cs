namespace Meters
{
    /// <summary>
    /// what the BSU has not: no sensor memory, no cal types, no limit outputs, no settings
    /// </summary>
    public partial class ValvaTo_BSU
    {
        public List<string> GetSerialNumbers()
        {
            return new List<string>();
        }

        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            throw new NotSupportedException("Cannot set limit switches on ValvaTo BSU");
        }

        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            throw new NotSupportedException("Cannot write cal on ValvaTo BSU");
        }

        public void SetSettingsForRun()
        {

        }

        public void RestoreSettings()
        {

        }
    }
}
