/*
 * Checks the static rules directly, with no registry, plug-in instance or real files. Raws takes
 * an existence test and Originals takes a folder-listing function, so each case here is fixed in
 * memory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace TorleTo.Tests
{
    // The rules the menu, the tasks, the settings and the texts rest on.
    public class RulesTests
    {
        /// <summary>
        /// Extensions match regardless of case and of a leading dot. An extension with a count of
        /// zero, or an empty extension, offers nothing, and so does a null table.
        /// </summary>
        [Fact]
        public void OffersCountsOnlyRawExtensionsThatArePresent()
        {
            Assert.True(RawRoute.Offers(new Dictionary<string, int> { ["nef"] = 1 }));
            Assert.True(RawRoute.Offers(new Dictionary<string, int> { [".Cr3"] = 2 }));
            Assert.False(RawRoute.Offers(new Dictionary<string, int> { ["jpg"] = 4, ["dng"] = 0, [""] = 1 }));
            Assert.False(RawRoute.Offers(null));
        }

        /// <summary>
        /// Nulls, non-raw files and files that fail the existence test are dropped. Names that
        /// differ only in case are kept once, with the first spelling.
        /// </summary>
        [Fact]
        public void RawsKeepEachExistingRawOnce()
        {
            var raws = RawRoute.Raws(new[] { "/p/A.CR2", "/p/a.cr2", null, "/p/B.tif", "/p/Gone.NEF", "/p/C.dng" }, f => !f.Contains("Gone"));
            Assert.Equal(new[] { "/p/A.CR2", "/p/C.dng" }, raws);
        }

        /// <summary>
        /// Results line up with the inputs, with null where no single original is found. img_1
        /// matches IMG_1.CR2 regardless of case, IMG_2 has two raws and so gets none, and a null
        /// folder gives null for every input.
        /// </summary>
        [Fact]
        public void OriginalsMatchTheStemThenAUniquePrefix()
        {
            var folder = new[] { "/p/IMG_1.CR2", "/p/IMG_2.NEF", "/p/IMG_2.DNG", "/p/IMG_10.CR2", "/p/IMG_1.tif" };
            var originals = RawRoute.Originals(
                new[] { "/c/img_1.tif", "/c/IMG_10-Radiant.tif", "/c/IMG_2.tif", "/c/IMG_1-Radiant.tif", "/c/Other.tif" },
                "/p", f => folder);
            // IMG_1-Radiant begins with IMG_1 only; IMG_10-Radiant begins with both IMG_1 and IMG_10.
            Assert.Equal(new[] { "/p/IMG_1.CR2", null, null, "/p/IMG_1.CR2", null }, originals);
            Assert.Equal(new string[] { null }, RawRoute.Originals(new[] { "/c/IMG_1.tif" }, null, f => folder));
        }

        /// <summary>
        /// A suffix that is not a string, or that is left empty after stripping, falls back to
        /// -Radiant. Control characters and slashes are removed and trailing spaces trimmed, and
        /// the result is cut to 40 characters.
        /// </summary>
        [Fact]
        public void NameSuffixDropsWhatFileNamesCannotHold()
        {
            Assert.Equal("-Radiant", HandOff.NameSuffix(null));
            Assert.Equal("-Radiant", HandOff.NameSuffix(7));
            Assert.Equal("-Radiant", HandOff.NameSuffix(" .. "));
            Assert.Equal("-Mine", HandOff.NameSuffix("-Mi\u0001ne/ "));
            Assert.Equal(new string('x', 40), HandOff.NameSuffix(new string('x', 50)));
        }

        /// <summary>
        /// Surrounding spaces are trimmed and a list gives its first entry. A file URI is decoded,
        /// but a plain path keeps its percent signs. Relative, blank and missing values give null.
        /// </summary>
        [Fact]
        public void PublishFolderTakesARootedPathStringListOrFileUri()
        {
            Assert.Equal("/out", HandOff.PublishFolder(new Dictionary<string, object> { ["publishFolder"] = " /out " }));
            Assert.Equal("/out", HandOff.PublishFolder(new Dictionary<string, object> { ["publishFolder"] = new[] { "/out", "/other" } }));
            Assert.Equal("/out/x y", HandOff.PublishFolder(new Dictionary<string, object> { ["publishFolder"] = "file:///out/x%20y" }));
            Assert.Equal("/out/50%41", HandOff.PublishFolder(new Dictionary<string, object> { ["publishFolder"] = "/out/50%41" }));
            Assert.Null(HandOff.PublishFolder(new Dictionary<string, object> { ["publishFolder"] = "relative" }));
            Assert.Null(HandOff.PublishFolder(new Dictionary<string, object> { ["publishFolder"] = "  " }));
            Assert.Null(HandOff.PublishFolder(null));
        }

        /// <summary>
        /// Paths are grouped by folder without regard to case, doubled slashes or "..", yet each
        /// keeps its own spelling. Groups come in the order their first file appears.
        /// </summary>
        [Fact]
        public void FilesByFolderGroupsInFirstSeenOrder()
        {
            var groups = HandOff.FilesByFolder(new[] { "/b/1.tif", "/a/2.tif", "/b//3.tif", "/A/4.tif", "/b/sub/../5.tif" });
            Assert.Equal(new[] { new[] { "/b/1.tif", "/b//3.tif", "/b/sub/../5.tif" }, new[] { "/a/2.tif", "/A/4.tif" } },
                groups.Select(g => g.ToArray()));
        }

        /// <summary>
        /// Traditional Chinese cultures share zh_Hant, Nynorsk maps to nb and regional German to
        /// de. Irish and the invariant culture have no table.
        /// </summary>
        [Theory]
        [InlineData("zh-TW", "zh_Hant")]
        [InlineData("zh-HK", "zh_Hant")]
        [InlineData("zh-CN", "zh")]
        [InlineData("pt-BR", "pt_BR")]
        [InlineData("pt-PT", "pt")]
        [InlineData("fr-CA", "fr_CA")]
        [InlineData("nn-NO", "nb")]
        [InlineData("de-AT", "de")]
        [InlineData("ga-IE", null)]
        [InlineData("", null)]
        public void LanguageOfPicksTheTable(string culture, string table)
        {
            Assert.Equal(table, PluginText.LanguageOf(new CultureInfo(culture)));
        }

        /// <summary>
        /// A key missing from the German table gives back the English text passed in.
        /// </summary>
        [Fact]
        public void TextFallsBackToEnglishForAKeyTheTableLacks()
        {
            Assert.Equal("English", PluginText.Text("noSuchKey", "English", new CultureInfo("de-DE")));
        }
    }
}
