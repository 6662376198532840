namespace Meters
{
    public partial class ManualMeter
    {
        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public void SetSettingsForRun()
        {

        }

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public void RestoreSettings()
        {

        }
    }
}
