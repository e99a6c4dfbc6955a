// Stand-in for the maker's Telemetry library, whose EPTelemetry posts events to the maker's
// telemetry service, which is not to be had: this one writes each posted event to standard
// output as one line, the event type's number, then each field as Name=value.
using System;

namespace Telemetry
{
    public class EPTelemetry
    {
        public static EPTelemetry Instance { get; } = new EPTelemetry();

        public void PostTelemetry(Enum EventType,
            string DataString1, string DataString2, string DataString3, string DataString4,
            string DataString5, string DataString6, string DataString7,
            int DataNum1, int DataNum2, int DataNum3, int DataNum4,
            int DataNum5, int DataNum6, int DataNum7, int DataNum8,
            string DataMessageText)
        {
            string[] strings = { DataString1, DataString2, DataString3, DataString4, DataString5, DataString6, DataString7 };
            int[] nums = { DataNum1, DataNum2, DataNum3, DataNum4, DataNum5, DataNum6, DataNum7, DataNum8 };

            string line = Convert.ToInt32(EventType).ToString();
            for (int i = 0; i < strings.Length; i++)
            {
                line += String.Format(" DataString{0}={1}", i + 1, strings[i]);
            }
            for (int i = 0; i < nums.Length; i++)
            {
                line += String.Format(" DataNum{0}={1}", i + 1, nums[i]);
            }
            line += " DataMessageText=" + DataMessageText;

            // Exception texts span lines; they are kept on the event's one line.
            Console.WriteLine(line.Replace("\r", "\\r").Replace("\n", "\\n"));
        }
    }
}
