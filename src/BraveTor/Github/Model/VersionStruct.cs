/*
 * Holds a year.month.number version parsed from a dotted string, together with a display string
 * and the release it came from. Equality and hashing use only the three numbers.
 */
namespace BraveTor.Launcher.Model
{
    public struct VersionStruct
    {
        public int Number { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
        public string VersionString { get; set; }
        public TagModel TagModel { get; set; }

        public static VersionStruct CreateFromFile(string version, TagModel tagModel)
        {
            string[] parts = version.Split('.');
            VersionStruct result = new VersionStruct()
            {
                Year = int.Parse(parts[0]),
                Month = int.Parse(parts[1]),
                Number = int.Parse(parts[2]),
                TagModel = tagModel
            };
            // Number 1 becomes 'A' and 2 becomes 'B', so "2019.10.2.0" gives "2019_10_B". Parts
            // beyond the third are ignored, and a non-numeric part makes int.Parse throw.
            result.VersionString = $"{result.Year}_{result.Month}_{(char)('A' + result.Number - 1)}";

            return result;
        }

        public static bool operator ==(VersionStruct a, VersionStruct b)
        {
            return a.Year == b.Year && a.Month == b.Month && a.Number == b.Number;
        }

        public static bool operator !=(VersionStruct a, VersionStruct b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is VersionStruct && this == (VersionStruct)obj;
        }

        public override int GetHashCode()
        {
            // While month and number stay below 100 this packs the three numbers into distinct
            // decimal digits: for example, 2019.10.2 gives (201900 + 10) * 100 + 2 = 20191002.
            return (Year * 100 + Month) * 100 + Number;
        }
    }
}
