/*
 * Checks the lost-and-found search filter three ways: the SQL WHERE text and parameter dictionary
 * it builds from its criteria, the relevance score it gives a result row against its number and
 * search tags, and an attachment load that fills a thumbnail from a query result. GetWhere is
 * called with null arguments. The thumbnail test feeds a prepared DataTable through
 * RecordingConnection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Alravik.Tests.Renronia;
using Alravik.VisualCasino.BL;
using GalnoBex.Data;
using Xunit;

namespace Alravik.Tests.BL
{
    public class LostAndFoundTests
    {
        [Fact]
        public void FilterBuildsWhereAndParametersFromCriteria()
        {
            Guid excluded = Guid.NewGuid();
            LostAndFoundFilter filter = new LostAndFoundFilter
            {
                Number = "LF-1",
                Username = "%ann%",
                IsOrSearch = true,
                LostAndFoundType = LostAndFoundType.Lost,
                ExcludeFoundItemGuid = excluded,
            };
            Guid tagSearch;
            string where = filter.GetWhere(null, null, out tagSearch);
            // With IsOrSearch set, the number, username and lost-item tests are joined by OR
            // inside one parenthesised group. One parameter matches the number against the
            // lost-and-found, lost item and found item numbers.
            Assert.StartsWith("WHERE ( (LostAndFounds.LostAndFoundNumber = @LostAndFoundNumber\r\nOR LostItems.LostItemNumber = @LostAndFoundNumber", where);
            Assert.Contains("FoundItems.FoundItemNumber = @LostAndFoundNumber)\r\nOR (EXISTS\r\n(SELECT Users.UserGuid", where);
            Assert.Contains("AND Users.username + '~' + Users.FullName LIKE @Username\r\n))"
                + "\r\nOR( LostAndFounds.LostAndFoundGuid IS NULL AND FoundItems.FoundItemGuid IS NULL AND LostItems.LostItemGuid IS NOT NULL ))", where);
            // The exclusion sits outside the OR group and is ANDed, so an OR search cannot widen
            // past it. ISNULL with NewID() keeps rows that have no found item, because a fresh
            // GUID will not equal the excluded one.
            Assert.EndsWith(") AND ( ISNULL(FoundItems.FoundItemGuid, NewID()) <> @ExcludeFoundItemGuid)", where);
            // No tags were given, so the tag-search GUID comes back empty.
            Assert.Equal(Guid.Empty, tagSearch);
            // Parameter names carry no @ prefix, and LostAndFoundType adds no entry to the
            // dictionary.
            Assert.Equal(new Dictionary<string, object> { { "LostAndFoundNumber", "LF-1" }, { "Username", "%ann%" }, { "ExcludeFoundItemGuid", excluded } },
                filter.GetParameters());

            // Exclusions alone still make a WHERE clause; no criteria makes none.
            filter = new LostAndFoundFilter { ExcludeLostItemGuid = excluded, ExcludeLostAndFoundGuid = excluded };
            // Exclusions alone are joined with AND and get no parenthesised group. The double
            // space after WHERE is part of the expected text.
            Assert.Equal("WHERE  ISNULL(LostItems.LostItemGuid, NewID()) <> @ExcludeLostItemGuid\r\nAND ISNULL(LostAndFounds.LostAndFoundGuid, NewID()) <> @ExcludeLostAndFoundGuid",
                filter.GetWhere(null, null, out tagSearch));
            // A filter with nothing set yields an empty string, not a bare WHERE.
            Assert.Equal("", new LostAndFoundFilter().GetWhere(null, null, out tagSearch));
        }

        [Fact]
        public void ScoreWeighsExactTagsDoubleThenPartialTagsAndNumber()
        {
            LostAndFoundFilter filter = new LostAndFoundFilter { Number = "LF-1", Tags = new List<ITag>() };
            filter.Tags.AppendTags("Search", "red umbrel wallet", Guid.Empty, Guid.Empty);

            LostAndFoundFilterResult umbrella = new LostAndFoundFilterResult { LostAndFoundNumber = "LF-10", Description = "red umbrella, red handle" };
            LostAndFoundFilterResult hat = new LostAndFoundFilterResult { LostAndFoundNumber = "LF-20", Description = "blue hat" };

            // "red" appears twice (count 2, doubled), "umbrel" is part of "umbrella", and "LF-1"
            // is in "LF-10".
            umbrella.Score = filter.GetScore(umbrella);
            hat.Score = filter.GetScore(hat);
            // Worked total: red counts 2, doubled to 4. The partial tag umbrel adds 1, and LF-1
            // inside LF-10 adds 1. The tag wallet is absent, so the sum is 6.
            Assert.Equal(2 * 2 + 1 + 1, umbrella.Score);
            Assert.Equal(0, hat.Score);

            List<LostAndFoundFilterResult> results = new List<LostAndFoundFilterResult> { umbrella, hat };
            // After sorting, the hat (score 0) comes before the umbrella (score 6).
            results.Sort(new LostAndFoundFilterResultComparer());
            Assert.Same(hat, results[0]);
        }

        [Fact]
        public void LoadThumbnailFillsThumbnailOnly()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Thumbnail", typeof(byte[]));
            table.Rows.Add(new byte[] { 1, 2, 3 });
            LostItemAttachment attachment = new LostItemAttachment { FileBytes = new byte[] { 9 } };
            // The prepared table has only a Thumbnail column. The FileBytes set beforehand must
            // come through unchanged.
            attachment.LoadThumbnail(new RecordingConnection { Results = new[] { table } }, null);
            Assert.Equal(new byte[] { 1, 2, 3 }, attachment.Thumbnail);
            Assert.Equal(new byte[] { 9 }, attachment.FileBytes);
        }
    }
}
