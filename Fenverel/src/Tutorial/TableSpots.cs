/*
 * Gives seats fixed TableSpot values: seat n is spot 3 + n, and Seat inverts that for values 3 to
 * 6, returning -1 otherwise. Name turns each spot into a string key.
 */
namespace Fenverel.Tutorial
{
    /// Maps seats to their table spots and names each spot.
    public static class TableSpots
    {
        public static TableSpot SeatAt(int seat)
        {
            // There is no range check: seat 0 gives spot 3 and seat 3 gives spot 6.
            return (TableSpot)(3 + seat);
        }

        public static int Seat(this TableSpot s)
        {
            return (int)s < 3 || (int)s > 6 ? -1 : (int)s - 3;
        }

        public static string Name(this TableSpot s)
        {
            switch (s)
            {
                case TableSpot.Hand: return "hand";
                case TableSpot.Stock: return "stock";
                case TableSpot.Discard: return "discard";
                case TableSpot.DescentBar: return "descentBar";
                case TableSpot.Ledger: return "ledger";
                case TableSpot.MyMelds: return "myMelds";
                case TableSpot.LayButton: return "layButton";
                case TableSpot.HandButton: return "handButton";
                // Seat spots come out as seat0 to seat3. An unlisted value outside 3 to 6 would
                // come out as "seat-1".
                default: return "seat" + s.Seat();
            }
        }
    }
}
