/*
 * Covers two pieces. ProgressItemObservableCollection raises IndexPriorityChanged for an item's
 * priority change only while that item is in the list. FileListManager gathers image files from a
 * folder and all its subfolders.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VideoConverter.Classes;
using Xunit;

namespace VideoConverter.Tests
{
    [Collection("AppInfo")]
    public class ListTests
    {
        [Fact]
        public void ProgressItems_RaiseIndexPriorityChanged_OncePerPriorityChangeOfAnItemInTheList()
        {
            var list = new ProgressItemObservableCollection();
            ProgressBaseItem first = Row(), second = Row();
            list.Add(first);
            list.Add(second);
            int raised = 0;
            list.IndexPriorityChanged += (s, e) => raised++;

            first.IndexPriority = 1;
            second.IndexPriority = 2;
            // A Progress change must not count: only the two priority changes above raise the
            // event.
            first.Progress = 0.5;

            Assert.Equal(2, raised);
        }

        [Theory]
        [InlineData("Remove")]
        [InlineData("Replace")]
        [InlineData("Clear")]
        public void ProgressItems_IgnoreAnItemThatLeftTheList(string how)
        {
            var list = new ProgressItemObservableCollection();
            ProgressBaseItem gone = Row();
            list.Add(gone);
            int raised = 0;
            list.IndexPriorityChanged += (s, e) => raised++;

            // Each way of dropping the item must stop its later changes from reaching the list's
            // event.
            if (how == "Remove") list.Remove(gone);
            else if (how == "Replace") list[0] = Row();
            else list.Clear();
            gone.IndexPriority = 1;

            Assert.Equal(0, raised);
        }

        [Fact]
        public void FileList_CollectsImagesOfFoldersAndSubfolders_CaseInsensitive_SkippingDollarNames()
        {
            string folder = TestData.NewFolder();
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "sub", "deeper"));
                var images = new[] { "a.jpg", "b.JPG", Path.Combine("sub", "c.png"), Path.Combine("sub", "deeper", "d.Gif") };
                // A leading '$', a text file and a video must all be left out of the result.
                foreach (string name in images.Concat(new[] { "$e.jpg", "f.txt", Path.Combine("sub", "g.mp4") }))
                {
                    File.WriteAllText(Path.Combine(folder, name), "");
                }

                List<string> found = new FileListManager(folder).GetFilelist();

                // Both sides are sorted, because the order files are found in is not fixed.
                Assert.Equal(images.Select(n => Path.Combine(folder, n)).OrderBy(p => p), found.OrderBy(p => p));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static ProgressBaseItem Row()
        {
            // An empty movie list is enough, since only the row's IndexPriority and Progress are
            // changed.
            return new ProgressBaseItem(new List<MovieItem>(), null, 10);
        }
    }
}
