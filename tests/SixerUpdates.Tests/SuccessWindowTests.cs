/*
 * Tests SuccessWindowReplacement on reading a booking card from five text rows, on the identity
 * string built from the card, and on matching popup labels against the card.
 */
using SixerUpdates;
using Xunit;

namespace SixerUpdates.Tests
{
    public class SuccessWindowTests
    {
        /// <summary>
        /// The rows hold a header with the time, a confirmation line, the route with train,
        /// class:quota and day-month, a fare line, and a slot, gateway and status line. The extra
        /// spaces and the tab test that reading tolerates them.
        /// </summary>
        static readonly string[] Rows = { "  Success By Sixer\t 10:15:30 ", "*** BOOKING   CONFIRMED ***", "NDLS → BCT  12952  3A:TQ  05-11", "AVL-0012 | PNR 123 | ₹ 1,234.50", "SLOT 1 | UPI | paid" };

        [Fact]
        public void ReadsTheCardAndItsIdentity()
        {
            SuccessCardData card;
            Assert.True(SuccessWindowReplacement.TryReadLocal(Rows, out card));
            // The identity joins time, train, from, to, class, quota and date with vertical bars.
            Assert.Equal("10:15:30|12952|NDLS|BCT|3A|TQ|05-11", SuccessWindowReplacement.Identity(card));
            Assert.Equal("1,234.50", card.Fare);
            Assert.Equal("UPI", card.Gateway);
            string[] noGateway = (string[])Rows.Clone(); noGateway[4] = "SLOT 1 |  | x";
            // An empty gateway field makes the read fail, and the card comes back null.
            Assert.False(SuccessWindowReplacement.TryReadLocal(noGateway, out card));
            Assert.Null(card);
            // A card given a full year-month-day date yields the same identity, so Identity
            // reduces the date to the card's day-month form.
            Assert.Equal("10:15:30|12952|NDLS|BCT|3A|TQ|05-11", SuccessWindowReplacement.Identity(new SuccessCardData { Time = "10:15:30", Train = "12952", From = "NDLS", To = "BCT", Class = "3A", Quota = "TQ", Date = "2026-11-05" }));
        }

        [Fact]
        public void MatchesPopupLabelsToTheCard()
        {
            SuccessCardData card;
            SuccessWindowReplacement.TryReadLocal(Rows, out card);
            Assert.True(SuccessWindowReplacement.Matches(new[] { "Success By Sixer 10:15:30", "BOOKING CONFIRMED", "Train 12952" }, card));
            // The train number must match as a whole, so 129521 does not match 12952.
            Assert.False(SuccessWindowReplacement.Matches(new[] { "Success By Sixer 10:15:30", "BOOKING CONFIRMED", "Train 129521" }, card));
            // A time one second off also fails to match.
            Assert.False(SuccessWindowReplacement.Matches(new[] { "Success By Sixer 10:15:31", "BOOKING CONFIRMED", "Train 12952" }, card));
        }
    }
}
