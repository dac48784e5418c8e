using System;

namespace JalnoNor.Hardware.DataHandling
{
    /// <summary>
    /// Writes measured data to files.
    /// </summary>
    public class FileWriterComponent
    {
        /// <summary>
        /// How numbers are written into saved CSV files: the "number format for files" and
        /// "significant figures for files" application settings.
        /// </summary>
        public class CSVSaveSettings
        {
            public SharedResources.NumberFormatting NumberFormat { get; set; } = SharedResources.NumberFormatting.None;
            public int SignificantFigures { get; set; } = 2;

            public CSVSaveSettings()
            {
            }

            public CSVSaveSettings(SharedResources sharedResources)
            {
                NumberFormat = (SharedResources.NumberFormatting)Enum.Parse(typeof(SharedResources.NumberFormatting),
                    sharedResources.GetAppSettingString("number format for files", "none"), true);
                SignificantFigures = sharedResources.GetAppSettingInt("significant figures for files", 2);
            }

            public string FormatNumber(float value)
            {
                return SharedResources.FormatNumber(value, SignificantFigures, NumberFormat);
            }
        }
    }
}
