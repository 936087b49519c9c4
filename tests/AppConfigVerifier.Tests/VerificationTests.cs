/*
 * Drives whole verification runs the way a caller does and checks the reports they produce. Verify
 * wires a GlobalContext for a config string to one or more ConfigScanners and an
 * InclusionExclusionRuleSetCreator, then collects every error and warning in the order they are
 * raised. Messages reduces those reports to kind and message. The tests cover where the scanner
 * finds types, which lookups fail with what message and span, and missing reference files. They
 * also cover duplicate tokens from two scanners, null arguments, and the TypeVerification comment
 * directives that include or exclude types by regex or by assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AppConfigVerifier.Tests
{
    /// <summary>
    /// Scanning a config and verifying it as a caller does, with GlobalContext,
    /// ConfigScanner and InclusionExclusionRuleSetCreator.
    /// </summary>
    public class VerificationTests
    {
        /// <summary>
        /// These are the paths of the library under test and of the assembly that defines object.
        /// Verify uses them as the references and default references unless a test passes its own.
        /// </summary>
        public static readonly string Library = typeof(Location).Assembly.Location;
        public static readonly string Corlib = typeof(object).Assembly.Location;

        /// <summary>
        /// Holds every argument of one ErrorReceived or WarningReceived call, plus which of the two
        /// events raised it.
        /// </summary>
        public class Report
        {
            public string Kind;
            public GlobalContext Sender;
            public string Content;
            public Location Start;
            public Location End;
            public string Message;

            /// <summary>
            /// Leaves out the locations, so tests that compare these strings check only kind and
            /// message.
            /// </summary>
            public override string ToString()
            {
                return Kind + " " + Message;
            }
        }

        /// <summary>
        /// A scanners count of 2 registers two scanners over the same text, and null reference
        /// lists fall back to Library and Corlib. Both handlers are attached before Run so that
        /// every report is collected.
        /// </summary>
        public static List<Report> Verify(string config, int scanners = 1, string[] references = null, string[] defaultReferences = null)
        {
            var reports = new List<Report>();
            var context = new GlobalContext(config);
            for (int i = 0; i < scanners; i++)
                context.AddScanner(new ConfigScanner());
            context.AddRuleSetCreator(new InclusionExclusionRuleSetCreator(references ?? new[] { Library }, defaultReferences ?? new[] { Corlib }));
            context.ErrorReceived += (sender, content, start, end, message) =>
                reports.Add(new Report { Kind = "error", Sender = sender, Content = content, Start = start, End = end, Message = message });
            context.WarningReceived += (sender, content, start, end, message) =>
                reports.Add(new Report { Kind = "warning", Sender = sender, Content = content, Start = start, End = end, Message = message });
            context.Run();
            return reports;
        }

        public static string[] Messages(string config)
        {
            return Verify(config).Select(report => report.ToString()).ToArray();
        }

        [Fact]
        public void ScanFindsDoubleQuotedTypesTrimmedAtTheirValue()
        {
            // Only double-quoted type values are found, so b's single-quoted value is skipped, and
            // the spaces around System.String are trimmed from the name.
            var content = "<a type=\" System.String \"/>\n<b type='System.Int32'/>\n  <c type=\"Foo\"/>";

            var tokens = new ConfigScanner().Scan(content).ToList();

            Assert.Equal(new[] { "System.String", "Foo" }, tokens.Select(token => token.TypeName));
            // A token's location is the first character after the opening quote, here the leading
            // space at column 9. On the third line, two spaces plus `<c type="` put it at column
            // 11.
            Assert.Equal(new Location(0, 9), tokens[0].Location);
            Assert.Equal(new Location(2, 11), tokens[1].Location);
        }

        [Fact]
        public void RunReportsEachTypeThatCannotBeFound()
        {
            // a is found in the default assemblies and b in the referenced library. So only c to f
            // are reported, in file order: a type without assembly that is not in the defaults, a
            // missing type in a referenced assembly, an assembly that is not referenced, and an
            // assembly name whose Version cannot be parsed.
            var config =
                "<configuration>\n" +
                "  <a type=\"System.String\" />\n" +
                "  <b type=\"AppConfigVerifier.Location, AppConfigVerifier\" />\n" +
                "  <c type=\"System.Missing\" />\n" +
                "  <d type=\"AppConfigVerifier.Missing, AppConfigVerifier\" />\n" +
                "  <e type=\"Foo.Bar, Unknown.Assembly\" />\n" +
                "  <f type=\"Foo.Bar, Unknown, Version=x\" />\n" +
                "</configuration>";

            Assert.Equal(new[]
            {
                "error No type System.Missing found in default assemblies",
                "error AppConfigVerifier.Missing was not found inside AppConfigVerifier",
                "error Assembly : Unknown.Assembly not referenced in the project",
                "error Cannot parse assembly name in Foo.Bar, Unknown, Version=x",
            }, Messages(config));
        }

        [Fact]
        public void ReportsCarryTheContextTheContentAndFileLocations()
        {
            // The three reports come from e, c and g in that order; the first and last lines hold
            // no type.
            var config = "<configuration>\n  <e type=\"Foo.Bar, Unknown.Assembly\" />\n  <c type=\"System.Missing\" />\n" +
                "  <g type=\"System.Collections.Generic.List`1[[System.String, mscorlib]], Unknown\" />\n</configuration>";

            var reports = Verify(config);

            Assert.Equal(3, reports.Count);
            Assert.All(reports, report => Assert.Equal(config, report.Content));
            Assert.All(reports, report => Assert.Equal(config, report.Sender.Content));
            // the unreferenced assembly is spanned from its name to the end of the type
            Assert.Equal(new Location(1, 20), reports[0].Start);
            // The value starts at column 11 and "Foo.Bar, " is nine characters, so the assembly
            // name starts at 20. Its sixteen characters end at column 35, the last character of
            // the type, so End is inclusive.
            Assert.Equal(new Location(1, 35), reports[0].End);
            Assert.Equal(new Location(2, 11), reports[1].Start);
            // A missing type without an assembly is marked at its first character only.
            Assert.Equal(new Location(2, 11), reports[1].End);
            // the commas inside a generic type's brackets belong to the type name
            Assert.Equal("Assembly : Unknown not referenced in the project", reports[2].Message);
            // From column 11, the 62 characters "System.Collections.Generic.List`1[[System.String,
            // mscorlib]], " put Unknown at column 73.
            Assert.Equal(new Location(3, 73), reports[2].Start);
        }

        [Fact]
        public void MissingReferenceFilesAreReportedWhenTheirTypesAreChecked()
        {
            // The file sits inside a directory named by a fresh GUID, so neither the file nor the
            // directory exists.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Unbuilt.Lib.dll");

            // The missing file is the only reference and one of two defaults, with Corlib as the
            // other.
            var reports = Verify("<a type=\"Foo, Unbuilt.Lib\"/>\n<b type=\"System.String\"/>", 1, new[] { missing }, new[] { missing, Corlib });

            // Foo's lookup reports its referenced file as missing. The warning about the missing
            // default comes second, when System.String is looked up in the defaults; Corlib still
            // finds it there, so no error follows.
            Assert.Equal(new[]
            {
                "error Unbuilt.Lib is referenced by the project but not found at " + missing,
                "warning Default assembly not found : " + missing,
            }, reports.Select(report => report.ToString()));
        }

        [Fact]
        public void TwoScannersFindingOneTokenGiveOneReport()
        {
            // Both scanners yield the same token, yet only one error is raised for System.Missing.
            Assert.Single(Verify("<c type=\"System.Missing\" />", 2));
        }

        [Fact]
        public void NullArgumentsAreRefused()
        {
            // Each entry point checks its argument before any run takes place.
            Assert.Throws<ArgumentNullException>(() => new GlobalContext(null));
            Assert.Throws<ArgumentNullException>(() => new GlobalContext("").AddScanner(null));
            Assert.Throws<ArgumentNullException>(() => new GlobalContext("").AddRuleSetCreator(null));
        }

        [Fact]
        public void IncludeAndExcludeActAfterTheirCommentAndTheLastMatchWins()
        {
            // Skip.One comes before the Exclude comment, so it is still checked. Skip.Two matches
            // ^Skip\. and is skipped. Skip.Three matches both rules and the later Include wins.
            // Skip.Four matches only the Exclude. Each checked type is reported because none
            // exists in the defaults.
            var config =
                "<a type=\"Skip.One\"/>\n" +
                "<!-- TypeVerification Exclude : ^Skip\\. -->\n" +
                "<b type=\"Skip.Two\"/>\n" +
                "<!-- TypeVerification Include : Three -->\n" +
                "<c type=\"Skip.Three\"/>\n" +
                "<d type=\"Skip.Four\"/>";

            Assert.Equal(new[]
            {
                "error No type Skip.One found in default assemblies",
                "error No type Skip.Three found in default assemblies",
            }, Messages(config));
        }

        [Fact]
        public void IncludeAndExcludeWithoutValueActOnTheNextLineOnly()
        {
            // With no value, the Exclude skips only Skip.One on the following line, and Skip.Two
            // is checked again.
            var config =
                "<!-- TypeVerification Exclude -->\n" +
                "<a type=\"Skip.One\"/>\n" +
                "<b type=\"Skip.Two\"/>";

            Assert.Equal(new[] { "error No type Skip.Two found in default assemblies" }, Messages(config));
        }

        [Fact]
        public void AssemblyDirectivesActOnTypesOfThatAssembly()
        {
            // a is excluded by both ^Foo and its assembly. b matches ^Foo, but the later
            // IncludeAssembly for Other.Assembly brings it back. c is dropped by ExcludeAssembly
            // and d by ^Foo, so only b's unreferenced assembly is reported.
            var config =
                "<!-- TypeVerification Exclude : ^Foo -->\n" +
                "<!-- TypeVerification IncludeAssembly : Other.Assembly -->\n" +
                "<!-- TypeVerification ExcludeAssembly : Unknown.Assembly -->\n" +
                "<a type=\"Foo, Unknown.Assembly\"/>\n" +
                "<b type=\"Foo, Other.Assembly\"/>\n" +
                "<c type=\"Bar, Unknown.Assembly\"/>\n" +
                "<d type=\"Foo\"/>";

            Assert.Equal(new[] { "error Assembly : Other.Assembly not referenced in the project" }, Messages(config));
        }

        [Fact]
        public void InvalidRegexWarnsAndDropsTheDirective()
        {
            // The text before "[a" is 32 characters long, so the warning spans the regex's two
            // characters, columns 32 to 33. With the rule dropped, Skip.One is still checked.
            var reports = Verify("<!-- TypeVerification Exclude : [a -->\n<a type=\"Skip.One\"/>");

            Assert.Equal(2, reports.Count);
            Assert.Equal("warning", reports[0].Kind);
            Assert.StartsWith("Cannot parse the regex [a, the corresponding rule will be ignored", reports[0].Message);
            Assert.Equal(new Location(0, 32), reports[0].Start);
            Assert.Equal(new Location(0, 33), reports[0].End);
            Assert.Equal("error No type Skip.One found in default assemblies", reports[1].ToString());
        }

        [Fact]
        public void AssemblyDirectivesWithoutAssemblyGiveErrorsAndRunGoesOn()
        {
            // The two directives without a value each raise their own error, and so does the one
            // whose value after the colon is empty. The run still goes on to check the type that
            // follows.
            var config =
                "<!-- TypeVerification IncludeAssembly -->\n" +
                "<!-- TypeVerification ExcludeAssembly -->\n" +
                "<!-- TypeVerification ExcludeAssembly : -->\n" +
                "<a type=\"Skip.One\"/>\n";

            Assert.Equal(new[]
            {
                "error IncludeAssembly should have an assembly specified",
                "error ExcludeAssembly should have an assembly specified",
                "error  is not an assemblyName",
                "error No type Skip.One found in default assemblies",
            }, Messages(config));
        }
    }
}
