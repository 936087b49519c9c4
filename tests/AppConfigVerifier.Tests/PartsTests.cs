/*
 * Exercises the building blocks of a verification run one at a time. These are: conversions
 * between character indices and line/column Locations, the ordering of Locations, splitting type
 * strings into type and assembly names, assembly name matching, and looking types up in assembly
 * files. The tests also cover lazily created extensions, the Logger's events, the mapping of a
 * LocalContext's reports back into the file, and how InclusionExclusionRuleSetCreator filters and
 * names its references. Each test builds its own objects and shares only the assembly paths held
 * by VerificationTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AppConfigVerifier.Tests
{
    /// <summary>
    /// The parts that GlobalContext.Run joins, each through its own callers' calls.
    /// </summary>
    public class PartsTests
    {
        [Fact]
        public void IndicesAndLocationsAgree()
        {
            // Indices 2 and 5 are newlines and index 6 is the newline of an empty line, so the
            // text has four lines: "ab", "cd", "" and "ef".
            var text = "ab\ncd\n\nef";
            // Only indices inside the text are tried, because an index equal to the length throws,
            // as BadIndicesAndNegativeLocationsThrow shows.
            for (int i = 0; i < text.Length; i++)
            {
                var location = Location.GetLocation(i, text);
                Assert.Equal(i, Location.GetIndex(location, text));
                Assert.Equal(location, text.LocationOf(i));
                Assert.Equal(i, text.IndexOf(location));
                // Both substring forms stop before the end location, so from (0,0) to the location
                // of index i they give exactly the first i characters.
                Assert.Equal(text.Substring(0, i), Location.GetTextBetween(new Location(0, 0), location, text));
                Assert.Equal(text.Substring(0, i), text.Substring(new Location(0, 0), location));
            }
            // Index 8 is 'f', the second character of the fourth line.
            Assert.Equal(new Location(3, 1), Location.GetLocation(8, text));
            // a newline character stands at the end of its own line
            Assert.Equal(new Location(1, 2), Location.GetLocation(5, text));
            // The empty third line still has a location: its own newline, at column 0.
            Assert.Equal(new Location(2, 0), Location.GetLocation(6, text));
        }

        [Fact]
        public void LocationsOrderByLineThenColumn()
        {
            // Order is by line first, so (0,5) comes before (1,0) even though its column is
            // larger.
            var a = new Location(0, 5);
            var b = new Location(1, 0);
            var c = new Location(1, 2);
            Assert.True(a < b && b < c && c > a && c > b);
            // Both operators are strict, so a location is neither less than nor greater than
            // itself.
            Assert.False(c < b || b > c || c < c || c > c);

            var sorted = new List<Location> { c, a, b, c };
            // The comparer keeps duplicates, so both copies of c end up together at the end.
            sorted.Sort(new LocationComparer());
            Assert.Equal(new[] { a, b, c, c }, sorted);
        }

        [Fact]
        public void BadIndicesAndNegativeLocationsThrow()
        {
            Assert.Throws<IndexOutOfRangeException>(() => Location.GetLocation(-1, "ab"));
            Assert.Throws<IndexOutOfRangeException>(() => Location.GetLocation(2, "ab"));
            Assert.Throws<ArgumentException>(() => new Location(-1, 0));
            Assert.Throws<ArgumentException>(() => new Location(0, -1));
        }

        [Fact]
        public void GetTypeDefinitionSplitsTheTypeFromItsAssembly()
        {
            // The text before the first comma is the type name, and the rest is parsed as an
            // assembly name with its version.
            var definition = Utility.GetTypeDefinition("System.String, mscorlib, Version=4.0.0.0");
            Assert.Equal("System.String", definition.TypeName);
            Assert.Equal("mscorlib", definition.AssemblyName.Name);
            Assert.Equal(new Version(4, 0, 0, 0), definition.AssemblyName.Version);

            Assert.Null(Utility.GetTypeDefinition("System.String").AssemblyName);
            // Commas inside the square brackets of a generic argument list do not split, so the
            // whole string is the type name and there is no assembly part.
            var generic = Utility.GetTypeDefinition("System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.Int32, mscorlib]]");
            Assert.Equal("System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.Int32, mscorlib]]", generic.TypeName);
            Assert.Null(generic.AssemblyName);
            Assert.Null(Utility.StrToAssemblyName(""));
        }

        [Fact]
        public void IsSubsetOfIsDecidedByTheFirstPropertyBothNamesSupply()
        {
            // When both names are present, they decide the result whatever the versions: equal
            // names give true, different names give false.
            var foo = new AssemblyName("Foo, Version=1.0.0.0");
            Assert.True(foo.IsSubsetOf(new AssemblyName("Foo, Version=2.0.0.0")));
            Assert.False(foo.IsSubsetOf(new AssemblyName("Bar, Version=1.0.0.0")));

            // a name missing on either side passes on to the version
            var noName = new AssemblyName { Version = new Version(1, 0, 0, 0) };
            Assert.True(foo.IsSubsetOf(noName));
            Assert.True(noName.IsSubsetOf(foo));
            Assert.False(noName.IsSubsetOf(new AssemblyName("Foo, Version=2.0.0.0")));
        }

        [Fact]
        public void HasTypeLooksTheTypeUpInTheAssemblyFile()
        {
            // The loader is disposable, and HasType takes the path of an assembly file and a full
            // type name.
            using (var loader = new AssemblyLoader())
            {
                Assert.True(loader.HasType(VerificationTests.Library, "AppConfigVerifier.Location"));
                Assert.False(loader.HasType(VerificationTests.Library, "AppConfigVerifier.Missing"));
            }
        }

        [Fact]
        public void HasTypeRefusesMissingFilesNullNamesAndUseAfterDispose()
        {
            var loader = new AssemblyLoader();
            // A file named by a fresh GUID in the temp folder does not exist.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
            Assert.Throws<FileNotFoundException>(() => loader.HasType(missing, "Foo"));
            Assert.Throws<ArgumentNullException>(() => loader.HasType(VerificationTests.Library, null));

            loader.Dispose();
            // After Dispose, the loader refuses work with InvalidOperationException rather than a
            // file error.
            Assert.Throws<InvalidOperationException>(() => loader.HasType(VerificationTests.Library, "AppConfigVerifier.Location"));
        }

        /// <summary>
        /// GetExtension builds this type by passing it the GlobalInfo it is called on, which the
        /// test checks through the stored field.
        /// </summary>
        public class InfoExtension
        {
            public readonly GlobalInfo Info;
            public InfoExtension(GlobalInfo info) { Info = info; }
        }

        public class PlainExtension { }

        /// <summary>
        /// Its only constructor takes a string, which GetExtension cannot supply, so creating it
        /// throws ExtensionCreationException.
        /// </summary>
        public class NoUsableConstructor
        {
            public NoUsableConstructor(string value) { }
        }

        [Fact]
        public void ExtensionsAreCreatedOnceThroughTheExtendedObjectOrNoArgument()
        {
            var info = new GlobalInfo("x");
            Assert.Same(info, info.GetExtension<InfoExtension>().Info);
            // The second call returns the instance made by the first.
            Assert.Same(info.GetExtension<InfoExtension>(), info.GetExtension<InfoExtension>());

            var local = new LocalContext(new TypeToken(new Location(0, 0), "x"), info);
            Assert.Same(local.GetExtension<PlainExtension>(), local.GetExtension<PlainExtension>());
            Assert.Throws<ExtensionCreationException>(() => local.GetExtension<NoUsableConstructor>());
        }

        /// <summary>
        /// Flattens one report into a string, so the order and content of all events can be
        /// compared as one array.
        /// </summary>
        private static string Describe(string kind, Location start, Location end, string message)
        {
            return kind + " " + message + " " + start.Line + "," + start.Column + " " + end.Line + "," + end.Column;
        }

        [Fact]
        public void EachSendRaisesItsEventThenLogReceived()
        {
            var events = new List<string>();
            // In the content "ab\ncd", index 1 is (0,1), index 3 is (1,0) and index 4 is (1,1).
            var logger = new Logger<string>("sender", "ab\ncd");
            logger.ErrorReceived += (sender, start, end, message) => events.Add(Describe("error", start, end, message));
            logger.WarningReceived += (sender, start, end, message) => events.Add(Describe("warning", start, end, message));
            logger.LogReceived += (sender, start, end, message, type) => events.Add(Describe("log " + type + " " + sender, start, end, message));

            // An index pair maps each end through the content. A send with no position reports
            // (0,0) to (0,0), and a single index 3 spans from (1,0) to the next position (1,1).
            // Explicit locations pass through unchanged. Each send raises its own kind's event
            // first and then LogReceived with the sender and type.
            logger.Send("a", 1, 3, LogType.Error);
            logger.Send("b", LogType.Warning);
            logger.Send("c", 3, LogType.Error);
            logger.Send("d", new Location(1, 1), new Location(1, 1), LogType.Warning);

            Assert.Equal(new[]
            {
                "error a 0,1 1,0", "log Error sender a 0,1 1,0",
                "warning b 0,0 0,0", "log Warning sender b 0,0 0,0",
                "error c 1,0 1,1", "log Error sender c 1,0 1,1",
                "warning d 1,1 1,1", "log Warning sender d 1,1 1,1",
            }, events);
        }

        [Fact]
        public void LocalReportsReachTheGlobalLogAtFilePositions()
        {
            var reports = new List<string>();
            var info = new GlobalInfo("content");
            info.Log.WarningReceived += (sender, start, end, message) => reports.Add(Describe("warning", start, end, message));

            var local = new LocalContext(new TypeToken(new Location(5, 10), "Foo,\nBar"), info);
            // Index 1 is local (0,1); on the token's first line the column is shifted by 10,
            // giving (5,11). Index 6 is local (1,1); on later lines only the line is shifted,
            // giving (6,1).
            local.Log.Send("m", 1, 6, LogType.Warning);

            Assert.Equal(new[] { "warning m 5,11 6,1" }, reports);
        }

        [Fact]
        public void ReferencesSkipNonAssembliesAndKnownNamesCoverTheDefaults()
        {
            // A temporary file holding plain text serves as a path that is not an assembly.
            var notAnAssembly = Path.GetTempFileName();
            File.WriteAllText(notAnAssembly, "not an assembly");
            try
            {
                var creator = new InclusionExclusionRuleSetCreator(new[] { VerificationTests.Library, notAnAssembly }, new[] { VerificationTests.Corlib });

                // The text file is dropped and the default references are appended after the
                // references, so KnownNames lists both assemblies' names in that order.
                Assert.Equal(new[] { VerificationTests.Library, VerificationTests.Corlib }, creator.References);
                Assert.Equal(new[] { "AppConfigVerifier", "mscorlib" }, creator.KnownNames.Select(name => name.Name));
                Assert.Equal(new[] { VerificationTests.Corlib }, creator.DefaultReferences);
                Assert.Equal(new[] { "mscorlib" }, creator.DefaultKnownNames.Select(name => name.Name));
            }
            finally
            {
                // Deleting in finally removes the temp file even when an assertion fails.
                File.Delete(notAnAssembly);
            }
        }
    }
}
