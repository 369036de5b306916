/*
 * Checks three helpers that need no backend: a live notice's start-time text, the single reset
 * raised by ObservableCollectionEx.InsertRange, and log output written to a file.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using Talvomex.Infrastructure.Common;
using Talvomex.Log.Log4net;
using Talvomex.ViewModels;
using Xunit;

namespace Talvomex.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void LiveNoticeShowsItsStartTimeThroughTime()
        {
            var culture = CultureInfo.CurrentCulture;
            // The invariant culture fixes the date separators; the caller's culture is restored in
            // finally.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var notice = new LiveNotice { StartTime = 1700000000 };
                // 1700000000 Unix seconds is 2023-11-14 22:13:20 UTC, and the notice shows it in
                // local time.
                var local = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2023, 11, 14, 22, 13, 20), TimeZoneInfo.Local);
                Assert.Equal(local.ToString("yyyy'/'MM'/'dd HH':'mm':'ss"), notice.StartTimeString);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void InsertRangeRaisesOneReset()
        {
            var items = new ObservableCollectionEx<int>(new[] { 1 });
            var actions = new System.Collections.Generic.List<NotifyCollectionChangedAction>();
            items.CollectionChanged += (s, e) => actions.Add(e.Action);
            items.InsertRange(new[] { 2, 3, 4 });
            // Three inserted items raise one Reset rather than three Add events.
            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, actions);
            Assert.Equal(new[] { 1, 2, 3, 4 }, items);
        }

        [Fact]
        public void LoggerWritesBesideTheProgram()
        {
            var marker = Guid.NewGuid().ToString();
            Log4Net.GetInstance.Logger.Error(marker);
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Talvomex.log");
            // FileShare.ReadWrite lets the file be read while the logger may still hold it open.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains(marker, reader.ReadToEnd());
            }
        }
    }
}
