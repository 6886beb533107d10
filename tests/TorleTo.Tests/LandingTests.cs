/*
 * Exercises HandOff.Land, the ReopenStore calls and JobResult.Parse directly, each test in a fresh
 * temporary folder that Dispose deletes. The File helper writes a file whose content is its own
 * relative name unless text is given, so reading a landed or kept file shows which file it came
 * from.
 */
using System;
using System.IO;
using Xunit;

namespace TorleTo.Tests
{
    // The rules the edit jobs rest on: landing results, the reopen store and Radiant Photo's answer.
    public class LandingTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TorleToLanding-" + Guid.NewGuid().ToString("N"));

        public LandingTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// This name hides System.IO.File inside the class, which is why the tests spell out
        /// System.IO.File.
        /// </summary>
        private string File(string name, string text = null)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text ?? name);
            return path;
        }

        /// <summary>
        /// A taken target gets -2, and the file already at the target is left as it was. The staged
        /// file is moved, not copied. When the target is itself numbered (B-Radiant-3, with -4 also
        /// taken), counting carries on from its number to -5 rather than appending -2.
        /// </summary>
        [Fact]
        public void LandGoesPastTakenAndNumberedNames()
        {
            File("A-Radiant.tif");
            Assert.Equal(Path.Combine(folder, "A-Radiant-2.tif"), HandOff.Land(File("staged/1", "one"), Path.Combine(folder, "A-Radiant.tif")));
            Assert.Equal("A-Radiant.tif", System.IO.File.ReadAllText(Path.Combine(folder, "A-Radiant.tif")));
            Assert.False(System.IO.File.Exists(Path.Combine(folder, "staged/1")));

            File("B-Radiant-3.tif");
            File("B-Radiant-4.tif");
            var landed = HandOff.Land(File("staged/2", "two"), Path.Combine(folder, "B-Radiant-3.tif"));
            Assert.Equal(Path.Combine(folder, "B-Radiant-5.tif"), landed);
            Assert.Equal("two", System.IO.File.ReadAllText(landed));
        }

        /// <summary>
        /// Keep(source, result) stores a copy of the source as the result's render. Find returns
        /// null for a result that was never kept, and also once the result's content has changed
        /// since it was kept.
        /// </summary>
        [Fact]
        public void FindKeepsARenderOnlyWhileItsSourceIsUnchanged()
        {
            var store = new ReopenStore(Path.Combine(folder, "store"));
            var result = File("A-Radiant.tif");
            Assert.True(store.Keep(File("A.tif"), result));
            Assert.Equal("A.tif", System.IO.File.ReadAllText(store.Find(result).Render));
            Assert.Null(store.Find(File("B-Radiant.tif")));

            System.IO.File.AppendAllText(result, " changed");
            Assert.Null(store.Find(result));
        }

        /// <summary>
        /// A render's name is matched against kept results in the catalog folder by the longest
        /// result stem it begins with. IMG-Radiant_1 begins with both IMG and IMG-Radiant, and the
        /// longer stem wins.
        /// </summary>
        [Fact]
        public void FindForRenderTakesTheOneLongestStemInTheFolder()
        {
            var store = new ReopenStore(Path.Combine(folder, "store"));
            var catalog = Path.Combine(folder, "catalog");
            store.Keep(File("r/1.tif"), File("catalog/IMG.tif"));
            store.Keep(File("r/2.tif"), File("catalog/IMG-Radiant.tif"));
            store.Keep(File("r/3.tif"), File("catalog/IMG.jpg"));

            Assert.Equal("2.tif", Path.GetFileName(store.FindForRender(Path.Combine(folder, "IMG-Radiant.tif"), catalog).Render));
            Assert.Equal("2.tif", Path.GetFileName(store.FindForRender(Path.Combine(folder, "IMG-Radiant_1.tif"), catalog).Render));
            // IMG.tif and IMG.jpg tie.
            Assert.Null(store.FindForRender(Path.Combine(folder, "IMG_1.tif"), catalog));
            // The folder holds a file of the render's own stem.
            File("catalog/IMG-Radiant_2.jpg");
            // IMG-Radiant_2.jpg now sits in the catalog, so the render is taken as belonging to
            // that file and no kept render is returned.
            Assert.Null(store.FindForRender(Path.Combine(folder, "IMG-Radiant_2.tif"), catalog));
        }

        /// <summary>
        /// Sweep is expected to remove the entry whose result is gone, the .part folder last
        /// written two hours ago and, over the small budget, the older of the two live entries. The
        /// fresh .part folder stays.
        /// </summary>
        [Fact]
        public void SweepDropsGoneSourcesStrandedCopiesAndTheOldestOverBudget()
        {
            var store = new ReopenStore(Path.Combine(folder, "store"), 10);
            var now = DateTime.UtcNow;
            store.Keep(File("r/old.tif", "123456"), File("Old.tif"), now.AddDays(-2));
            store.Keep(File("r/new.tif", "123456"), File("New.tif"), now);
            store.Keep(File("r/gone.tif"), File("Gone.tif"), now);
            System.IO.File.Delete(Path.Combine(folder, "Gone.tif"));
            var stranded = Directory.CreateDirectory(Path.Combine(store.Folder, "x.part")).FullName;
            Directory.SetLastWriteTimeUtc(stranded, now.AddHours(-2));
            var fresh = Directory.CreateDirectory(Path.Combine(store.Folder, "y.part")).FullName;

            // Three removals: Gone's entry, x.part and Old's entry.
            Assert.Equal(3, store.Sweep());
            Assert.Null(store.Find(Path.Combine(folder, "Old.tif")));
            Assert.NotNull(store.Find(Path.Combine(folder, "New.tif")));
            Assert.False(Directory.Exists(stranded));
            Assert.True(Directory.Exists(fresh));
        }

        /// <summary>
        /// Each case is one way an answer fails, and every message shares one prefix: a blank
        /// answer, a line that is not JSON, an unknown version, and a trailer whose status is not
        /// "done".
        /// </summary>
        [Theory]
        [InlineData("\n", "the result is empty")]
        [InlineData("{\"uuid\":\"C1-0\"}\nnot JSON", "a line is not a JSON object")]
        [InlineData("{\"version\":2,\"job\":\"J\",\"status\":\"done\"}", "another version")]
        [InlineData("{\"version\":1,\"job\":\"J\",\"status\":\"lost\"}", "no trailer")]
        public void ParseRefusesWhatItCannotRead(string text, string why)
        {
            var ex = Assert.Throws<HandOffException>(() => JobResult.Parse(text));
            Assert.Equal("Radiant Photo's answer could not be read: " + why, ex.Message);
        }
    }
}
