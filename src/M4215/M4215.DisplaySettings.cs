/*
 * Reads the meter's display settings and changes them around a run. GetPreviousSettings sends a
 * dump command and collects up to 100 reply lines. It then pulls the filter type and level, plus
 * channel A's decimal digits and count-by, out of those lines with regular expressions. It stops
 * with an exception if filter window A is on. SetSettingsForRunInternal writes the run values only
 * where they differ from the saved ones, and RestoreSettingsInternal writes the saved values back
 * under the same tests. Each setter checks the reply echo and throws IOException if it does not
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;


namespace Meters
{
    public partial class M4215 : IMeters, IDisposable
    {
        /// <summary>
        /// Returns the raw lines of the display-settings dump. The channel must appear in Channels
        /// and be 0 or 1, and both channels send the same command.
        /// </summary>
        private List<string> GetDisplayValues(int channel)
        {
            if (!Channels.Contains(channel))
            {
                throw new ArgumentException("Invalid Channel");
            }
            string command;

            if (channel == 0 || channel == 1)
            {
                command = "@001DV";
            }
            else
            {
                Logger.Trace("Invalid Channel");
                throw new ArgumentException("Invalid Channel");
            }
            try
            {
                var message = new List<string>() { };
                Port.WriteLine(command);

                try
                {
                    // Collects up to 100 lines. A read timeout is the normal way the loop ends
                    // once the meter stops sending.
                    for (int i = 0; i < 100; i++)
                    {
                        message.Add(Port.ReadLine());
                    }

                }
                catch (TimeoutException)
                {

                }
                // The list can be empty if the first read times out. The Extract methods then
                // throw ArgumentException.
                return message;

            }
            catch (InvalidOperationException ioe)
            {
                Logger.Trace("4215 Read Digits Failed: " + ioe.Message);
                throw new IOException("4215 Read Digits Failed: " + ioe.Message);
            }

        }

        private void GetPreviousSettings()
        {
            // Only the channel 0 dump is read, and it is parsed for channel "A".
            var messageA = GetDisplayValues(0);
            PreviousFilterType = ExtractFilterType(messageA);
            PreviousFilterLevel = ExtractFilterLevel(messageA);
            PreviousNumOfDigits = ExtractNumberOfDigits(messageA, "A");
            PreviousCountsBy = ExtractCountBy(messageA, "A");
            // An active filter window stops setup with ApplicationException. The constructor
            // catches this, closes the port and rethrows.
            bool filterOn = ExtractFilterWindow(messageA, "A");
            if (filterOn)
            {
                throw new ApplicationException("4215 Filter Window turned on.  This must be turned off to continue");
            }
        }

        private void SetSettingsForRunInternal()
        {

            if (NumOfDigits != PreviousNumOfDigits)
            {
                SetNumberOfDigits(NumOfDigits, "A");
            }

            // Type and level go out in one command, so a change in either one resends both.
            if (FilterType != PreviousFilterType || FilterLevel != PreviousFilterLevel)
            {
                SetFilter(FilterType, FilterLevel);
            }

            if (CountsBy != PreviousCountsBy)
            {
                SetCountBy(CountsBy, "A");
            }
        }

        private void RestoreSettingsInternal()
        {
            // The tests compare run values with saved values, so restoring undoes only what
            // SetSettingsForRunInternal would have changed.
            if (NumOfDigits != PreviousNumOfDigits)
            {
                SetNumberOfDigits(PreviousNumOfDigits, "A");
            }

            if (FilterType != PreviousFilterType || FilterLevel != PreviousFilterLevel)
            {
                SetFilter(PreviousFilterType, PreviousFilterLevel);
            }

            if (CountsBy != PreviousCountsBy)
            {
                SetCountBy(PreviousCountsBy, "A");
            }
        }

        private int ExtractNumberOfDigits(List<string> message, string channel)
        {
            // The empty lookbehind "(?<=)" always matches. For example, "Channel A shows 4 decimal
            // digits" yields 4.
            string pattern = @"(?<=)Channel\s+?" + channel + @"\s+?shows\s+?(\d+)\s+?decimal\s+?digits";
            foreach (var line in message)
            {
                if (Regex.IsMatch(line, pattern))
                {
                    return Convert.ToInt32(Regex.Match(line, pattern).Groups[1].Value);
                }
            }
            Logger.Trace("4215 number of digits not found");
            throw new ArgumentException("4215 number of digits not found");
        }

        private int ExtractFilterType(List<string> message)
        {
            // Returns the length of the type word, so "I" gives 1 and "II" gives 2. These are the
            // same codes SetFilter turns back into Roman numerals.
            string pattern = @"(?<=)Filter\s+?is\s+?Type\s+?(\w+)";
            foreach (var line in message)
            {
                if (Regex.IsMatch(line, pattern))
                {
                    return Regex.Match(line, pattern).Groups[1].Value.Length;
                }
            }
            Logger.Trace("4215 filter type not found");
            throw new ArgumentException("4215 filter type not found");
        }

        private int ExtractFilterLevel(List<string> message)
        {
            // For example, "Filter is Type II Level 3" yields 3.
            string pattern = @"(?<=)Filter\s+?is\s+?Type\s+?\w+?\s+?Level\s+?(\d+)";
            foreach (var line in message)
            {
                if (Regex.IsMatch(line, pattern))
                {
                    return Convert.ToInt32(Regex.Match(line, pattern).Groups[1].Value);
                }
            }
            Logger.Trace("4215 filter level not found");
            throw new ArgumentException("4215 filter level not found");
        }

        private int ExtractCountBy(List<string> message, string channel)
        {
            // The reply shows the step size, which is stored as its code. For example, "counts by
            // 5" becomes code 2. Single throws InvalidOperationException if the step is not in
            // CountByCodes.
            string pattern = @"(?<=)Channel\s+?" + channel + @"\s+?counts\s+?by\s+?(\d+)";
            foreach (var line in message)
            {
                if (Regex.IsMatch(line, pattern))
                {
                    var countBy = Convert.ToInt32(Regex.Match(line, pattern).Groups[1].Value);
                    return CountByCodes.Single(x => x.Item2 == countBy).Item1;
                }
            }
            Logger.Trace("4215 count by not found");
            throw new ArgumentException("4215 count by not found");
        }

        private bool ExtractFilterWindow(List<string> message, string channel)
        {
            // Returns false when no line matches, or when the word is something other than "On" or
            // "Off".
            string pattern = @"(?<=)Filter\s+?Window\s+?" + channel + @"\s+?is\s+?(\w+)";
            foreach (var line in message)
            {
                if (Regex.IsMatch(line, pattern))
                {
                    if (Regex.Match(line, pattern).Groups[1].Value == "On")
                        return true;
                    else if (Regex.Match(line, pattern).Groups[1].Value == "Off")
                        return false;
                }

            }
            return false;
        }
        private void SetNumberOfDigits(int numOfDigits, string channel)
        {
            // Channel "A" with 4 digits sends "@001DDA4", and the reply must echo "Channel A shows
            // 4 decimal digits".
            string set = $"@001DD{channel}{numOfDigits}";
            try
            {
                string response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, set, Name, Logger);
                if (!Regex.IsMatch(response, $@"(?<=)Channel\s+?{channel}\s+?shows\s+?{numOfDigits}\s+?decimal\s+?digits"))
                {
                    throw new IOException("4215 Set Number of digits error");
                }
            }
            catch (TimeoutException te)
            {
                throw new IOException("4215 Set Number of digits error: " + te.Message);
            }
            catch (InvalidOperationException ioe)
            {
                throw new IOException("4215 Set Number of digits error: " + ioe.Message);
            }
        }
        private void SetFilter(int filterType, int filterLevel)
        {
            // Type 2 with level 3 sends "@001DF23". Type 1 is checked as "I" and every other type
            // as "II".
            string set = $"@001DF{filterType}{filterLevel}";
            try
            {
                string response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, set, Name, Logger);
                string typeString = (filterType == 1) ? "I" : "II";
                if (!Regex.IsMatch(response, $@"(?<=)Filter\s+?is\s+?Type\s+?{typeString}\s+?Level\s+?{filterLevel}"))
                {
                    throw new IOException("4215 Set filter error");
                }
            }
            catch (TimeoutException te)
            {
                throw new IOException("4215 Set filter error: " + te.Message);
            }
            catch (InvalidOperationException ioe)
            {
                throw new IOException("4215 Set filter error: " + ioe.Message);
            }
        }
        private void SetCountBy(int countByCode, string channel)
        {
            // Code 3 on channel "A" sends "@001DCA3", and the reply must show "counts by 10".
            // Single throws if the code is not in the table.
            string set = $"@001DC{channel}{countByCode}";
            try
            {
                string response = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, set, Name, Logger);
                if (
                    !Regex.IsMatch(response, $@"(?<=)Channel\s+?{channel}\s+?counts\s+?by\s+?{CountByCodes.Single(x => x.Item1 == countByCode).Item2}")
                    )
                {
                    throw new IOException("4215 Set Count by error");
                }
            }
            catch (TimeoutException te)
            {
                throw new IOException("4215 Set Count By error: " + te.Message);
            }
            catch (InvalidOperationException ioe)
            {
                throw new IOException("4215 Set Set Count By error: " + ioe.Message);
            }
        }

    }
}
