// Stands in for the company's backend (not available here): the market feed is an outside host, so prices are a
// deterministic random walk of minute bars per stock code; every longer bar is aggregated from those minutes.
namespace Talvomex.Server
{
    public class MarketFeed
    {
        // Minute 0 of every walk (a Monday, so weeks start on Mondays).
        public static readonly DateTime Origin = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public const int DayMinutes = 1440;
        private readonly Dictionary<string, List<double>> dayCloses = new Dictionary<string, List<double>>();
        private readonly Dictionary<string, double> startPrices = new Dictionary<string, double>();
        private readonly object gate = new object();

        public MarketFeed(IEnumerable<Stock> stocks)
        {
            foreach (var s in stocks)
            {
                startPrices[s.Code] = s.Price;
            }
        }

        public static long MinuteOf(DateTime time)
        {
            return (long)Math.Floor((time.ToUniversalTime() - Origin).TotalMinutes);
        }

        /// <summary>
        /// Minute bars from..to (minute indexes, inclusive), walked from the close of the day before.
        /// </summary>
        public IEnumerable<Bar> Minutes(string code, long from, long to)
        {
            from = Math.Max(0, from);
            var seed = Hash(code, 0);
            var close = DayClose(code, from / DayMinutes - 1);
            for (var m = from / DayMinutes * DayMinutes; m <= to; m++)
            {
                var bar = Step(seed, m, close);
                close = bar.Close;
                if (m >= from)
                {
                    yield return bar;
                }
            }
        }

        /// <summary>
        /// The last count bars of the given length in minutes that start at or before end.
        /// 1440 is a day, 10080 a week, 43200 or more a calendar month.
        /// </summary>
        public List<Bar> Bars(string code, int minutes, DateTime end, int count)
        {
            var last = Math.Min(MinuteOf(end), MinuteOf(DateTime.UtcNow));
            var lastStart = BucketStart(last, minutes);
            var first = lastStart;
            for (var i = 1; i < count && first > 0; i++)
            {
                first = BucketStart(first - 1, minutes);
            }
            var bars = new List<Bar>();
            Bar current = null;
            long bucket = -1;
            foreach (var m in Minutes(code, first, last))
            {
                var start = BucketStart(MinuteOf(m.Time), minutes);
                if (current == null || start != bucket)
                {
                    bucket = start;
                    current = new Bar { Time = Origin.AddMinutes(start), Open = m.Open, High = m.High, Low = m.Low, Close = m.Close, Volume = m.Volume };
                    bars.Add(current);
                    continue;
                }
                current.High = Math.Max(current.High, m.High);
                current.Low = Math.Min(current.Low, m.Low);
                current.Close = m.Close;
                current.Volume += m.Volume;
            }
            return bars;
        }

        private static long BucketStart(long minute, int minutes)
        {
            if (minutes >= 43200)
            {
                var t = Origin.AddMinutes(minute);
                return MinuteOf(new DateTime(t.Year, t.Month, 1, 0, 0, 0, DateTimeKind.Utc));
            }
            return minute / minutes * minutes;
        }

        // Close of the last minute of day d (the start price before day 0).
        public double DayClose(string code, long d)
        {
            lock (gate)
            {
                if (!dayCloses.TryGetValue(code, out var closes))
                {
                    dayCloses[code] = closes = new List<double>();
                }
                var seed = Hash(code, 0);
                while (closes.Count <= d)
                {
                    var close = closes.Count == 0 ? StartPrice(code) : closes[closes.Count - 1];
                    long day = closes.Count;
                    for (var m = day * DayMinutes; m < (day + 1) * DayMinutes; m++)
                    {
                        close = NextClose(Hash(seed, m), close);
                    }
                    closes.Add(close);
                }
                return d < 0 ? StartPrice(code) : closes[(int)d];
            }
        }

        private double StartPrice(string code)
        {
            // Codes outside the seed still get a walk, from a price their hash picks.
            return startPrices.TryGetValue(code, out var p) ? p : 5 + Hash(code, 1) % 9500 / 100.0;
        }

        private static Bar Step(ulong seed, long m, double open)
        {
            var h = Hash(seed, m);
            var close = NextClose(h, open);
            var wick = open * 0.0004;
            return new Bar
            {
                Time = Origin.AddMinutes(m),
                Open = open,
                Close = close,
                High = Math.Max(open, close) + wick * ((h >> 20) & 0xff) / 255.0,
                Low = Math.Min(open, close) - wick * ((h >> 28) & 0xff) / 255.0,
                Volume = 100 + (long)((h >> 36) % 5000)
            };
        }

        // About 1.5% a day.
        private static double NextClose(ulong h, double open)
        {
            return open * Math.Exp(0.0004 * Unit(h));
        }

        // -1..1 from the low bits of a hash.
        private static double Unit(ulong h)
        {
            return (h & 0xfffff) / (double)0xfffff * 2 - 1;
        }

        private static ulong Hash(string code, long salt)
        {
            ulong h = 1469598103934665603;
            foreach (var c in code)
            {
                h = (h ^ c) * 1099511628211;
            }
            return Hash(h, salt);
        }

        // splitmix64 of seed and index.
        private static ulong Hash(ulong seed, long index)
        {
            var z = seed + (ulong)index * 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            return z ^ (z >> 31);
        }
    }
}
