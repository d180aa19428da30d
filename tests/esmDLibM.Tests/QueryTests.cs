/*
 * Tests /copyData filtering and /commitDeletedRecords on a "src" database in the environment
 * folder. Source seeds events 1 to 3, dated now, three days ago and twenty days ago, from hosts
 * alpha, beta and gamma, with importance 3, 1 and 3, plus one description. Copy runs a copy from
 * src into a named destination in the same folder. Filters are built with TestEnv.Line and passed
 * encoded on the command line.
 */
using System;
using System.Collections.Generic;
using DLib.v2;
using DLib.v2.Filter;
using selmcrmi.FilteringConfig;
using Xunit;

namespace esmDLibM.Tests
{
    public class QueryTests
    {
        /// <summary>
        /// The output is returned as a one-element array, and callers take index 0.
        /// </summary>
        private static string[] Copy(TestEnv env, string destination, params string[] options)
        {
            List<string> args = new List<string> { "/copyData", "/sourcePath:" + env.Folder, "/sourceName:src", "/destinationPath:" + env.Folder, "/destinationName:" + destination };
            args.AddRange(options);
            return new[] { env.Run(args.ToArray()) };
        }

        /// <summary>
        /// The database is returned still open, so a caller can query it before ShutDown.
        /// </summary>
        private static DBase Source(TestEnv env)
        {
            DBase db = TestEnv.Open(env.Folder, "src");
            TestEnv.AddEvent(db, DateTime.Now, "windows", "alpha", 1, 3);
            TestEnv.AddEvent(db, DateTime.Now.AddDays(-3), "syslog", "beta", 2, 1);
            TestEnv.AddEvent(db, DateTime.Now.AddDays(-20), "windows", "gamma", 3, 3);
            TestEnv.AddDescription(db, 1, "Logon of %1");
            return db;
        }

        [Fact]
        public void CopyDataWithPeriodMarksTheCopiedEventsDeleted()
        {
            using (TestEnv env = new TestEnv())
            {
                Source(env).ShutDown();

                // /period:l7d copies events 1 and 2 and marks them deleted in src.
                Assert.Contains("Import done.", Copy(env, "dst", "/period:l7d", "/markEventsAsDeleted")[0]);

                Assert.Equal(new[] { "1", "2" }, TestEnv.Column(env.Folder, "dst", "events", "event id"));
                Assert.Equal(new[] { "Logon of %1" }, TestEnv.Column(env.Folder, "dst", "descriptions", "description"));
                Assert.Equal(new[] { "1", "1", null }, TestEnv.Column(env.Folder, "src", "events", "is deleted"));

                // events marked deleted are left out of the next copy, and known descriptions are not added twice
                Copy(env, "dst");
                Assert.Equal(new[] { "1", "2", "3" }, TestEnv.Column(env.Folder, "dst", "events", "event id"));
                Assert.Single(TestEnv.Column(env.Folder, "dst", "descriptions", "description"));
            }
        }

        [Fact]
        public void FilterRules()
        {
            using (TestEnv env = new TestEnv())
            {
                Source(env).ShutDown();
                string tenDaysAgo = DateTime.Now.AddDays(-10).ToString("yyyy'/'MM'/'dd");

                // This gives (host = ALPHA OR host = beta) AND importance = 3, with the brackets
                // grouping the OR. The stored lower-case "alpha" matches ALPHA, and beta fails on
                // importance 1, so only event 1 passes.
                FilterLine alpha = TestEnv.Line("monitored machine", FieldType.TYPE_STRING, FieldOperator.EQ, "ALPHA", LineLinkOperator.OR);
                alpha.OpenedBracketsCount = 1;
                FilterLine beta = TestEnv.Line("monitored machine", FieldType.TYPE_STRING, FieldOperator.EQ, "beta");
                beta.ClosedBracketsCount = 1;
                FilterLine important = TestEnv.Line("importance", FieldType.TYPE_NUMBER, FieldOperator.EQ, "3");
                Copy(env, "brackets", TestEnv.EncodeFilter(alpha, beta, important));
                Assert.Equal(new[] { "1" }, TestEnv.Column(env.Folder, "brackets", "events", "event id"));

                FilterLine notWindows = TestEnv.Line("log format", FieldType.TYPE_STRING, FieldOperator.EQ, "windows");
                // NegateResult inverts the match, so only the syslog event 2 is copied.
                notWindows.NegateResult = true;
                Copy(env, "negated", TestEnv.EncodeFilter(notWindows));
                Assert.Equal(new[] { "2" }, TestEnv.Column(env.Folder, "negated", "events", "event id"));

                // The date is written as yyyy/MM/dd with literal slashes. Ten days back splits
                // event 3 from events 1 and 2.
                Copy(env, "older", TestEnv.EncodeFilter(TestEnv.Line("date", FieldType.TYPE_DATE, FieldOperator.OLDER, tenDaysAgo)));
                Assert.Equal(new[] { "3" }, TestEnv.Column(env.Folder, "older", "events", "event id"));

                Copy(env, "newer", TestEnv.EncodeFilter(TestEnv.Line("date", FieldType.TYPE_DATE, FieldOperator.NEWER, tenDaysAgo)));
                Assert.Equal(new[] { "1", "2" }, TestEnv.Column(env.Folder, "newer", "events", "event id"));

                // LINT with the TODAY interval keeps only the event dated now. The line on an
                // unknown column does not drop that event.
                FilterLine today = TestEnv.Line("date", FieldType.TYPE_TIME, FieldOperator.LINT, "");
                today.IntervalValue = TimeInterval.TODAY;
                FilterLine unknownColumn = TestEnv.Line("no such column", FieldType.TYPE_STRING, FieldOperator.EQ, "x");
                Copy(env, "today", TestEnv.EncodeFilter(today, unknownColumn));
                Assert.Equal(new[] { "1" }, TestEnv.Column(env.Folder, "today", "events", "event id"));
            }
        }

        [Fact]
        public void CommitDeletedRecordsOnANamedDatabase()
        {
            using (TestEnv env = new TestEnv())
            {
                DBase db = Source(env);
                DTable events = db.GetTable("events");
                int code;
                string message;
                // AddQuery returns the id later passed to RunQuery and MarkDeletedFlag, plus a
                // code and a message through its out parameters.
                string query = events.AddQuery(new DQuery(events, new List<FilterLine> { TestEnv.Line("event id", FieldType.TYPE_NUMBER, FieldOperator.EQ, "2") },
                    null, EvaluationPolicy.hideUnknownResultsEvaluationPolicy, QueryCompileMode.textual), out code, out message);
                events.RunQuery(query, true);
                // Marking with the query's results is expected to return 0 here.
                Assert.Equal(0, events.MarkDeletedFlag(query, true));
                db.ShutDown();

                // Committing removes only the marked event 2 and keeps the description. It leaves
                // no folder whose name contains "src(", and a second commit reports that nothing
                // is marked.
                Assert.Contains("Commit deletion finished!", env.Run("/commitDeletedRecords", "/dbPath:" + env.Folder, "/dbName:src"));

                Assert.Equal(new[] { "1", "3" }, TestEnv.Column(env.Folder, "src", "events", "event id"));
                Assert.Equal(new[] { "Logon of %1" }, TestEnv.Column(env.Folder, "src", "descriptions", "description"));
                Assert.DoesNotContain(System.IO.Directory.GetDirectories(env.Folder), d => d.Contains("src("));
                Assert.Contains("has no events marked as deleted!", env.Run("/commitDeletedRecords", "/dbPath:" + env.Folder, "/dbName:src"));
            }
        }

        [Fact]
        public void CopyDataRefusesAWrongAnonymizationPassword()
        {
            // Anonymization is on with passwords "one" and "two". A mismatched second password
            // stops the copy before the dst database is created.
            using (TestEnv env = new TestEnv("<AnonymizeData>true</AnonymizeData><Password1>one</Password1><Password2>two</Password2>"))
            {
                Source(env).ShutDown();

                string output = Copy(env, "dst", "/anonpass1:one", "/anonpass2:wrong")[0];

                Assert.Contains("Anonymization passwords are incorrect. No import will be performed.", output);
                Assert.Contains("Operation failed", output);
                Assert.False(DBUtils.DoesDbExists(env.Folder, "dst"));
            }
        }
    }
}
