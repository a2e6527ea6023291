/*
 * Checks two FusionHelper helpers on hand-made inputs. Unwrap must reach "Dee" whether it is
 * passed directly or sits behind a property, a plain method or a generic GetValue. DescribePlayer
 * must build a name for an owner and fall back when it can't.
 */
using LabFusion.Player;
using Xunit;

namespace GlobalNotifs.Tests
{
    // The rules by which FusionHelper turns what Fusion hands it into a readable player name.
    public class FusionHelperTests
    {
        private class NameProperty
        {
            public string SteamKey => "key";
            public string Text => "Dee";
        }

        private class NameMethod
        {
            public string GetKey() => "key";
            public string Read() => "Dee";
        }

        private class GenericGetter
        {
            public T GetValue<T>() => (T)(object)"Dee";
        }

        [Fact]
        public void UnwrapFindsTheNameInEachShapeButNotInKeys()
        {
            foreach (object value in new object[] { "Dee", new NameProperty(), new NameMethod(), new GenericGetter() })
                Assert.Equal("Dee", FusionHelper.Unwrap(value, 0));
            Assert.Null(FusionHelper.Unwrap(new NameProperty(), 3));
        }

        [Fact]
        public void DescribePlayerFallsBackForUnknownOwnersAndMissingNames()
        {
            // The player has an empty nickname, so the expected text is built from small ID 5 and
            // platform ID 42. Owner 7 matches nobody and is echoed in parentheses, as "x" is, and
            // null gets no parentheses.
            PlayerIDManager.PlayerIDs.Add(new PlayerID(5, 42, ""));
            Assert.Equal("Player 5 (42)", FusionHelper.DescribePlayer((byte)5));
            Assert.Equal("Unknown player (7)", FusionHelper.DescribePlayer(7));
            Assert.Equal("Unknown player (x)", FusionHelper.DescribePlayer("x"));
            Assert.Equal("Unknown player", FusionHelper.DescribePlayer(null));
        }
    }
}
