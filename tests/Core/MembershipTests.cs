/*
 * Checks that Membership reports, on each update, which items came in and which went out, and that
 * Clear empties the set.
 */
using SpellBrigadeHourglassMage.Core;
using Xunit;

namespace SpellBrigadeHourglassMage.Tests.Core;

public class MembershipTests
{
    [Fact]
    public void ReportsWhoEnteredAndWhoLeft()
    {
        var m = new Membership<int>();
        // A duplicate in the input is reported as entering only once.
        var (entered, _) = m.Update(new[] { 1, 2, 2 });
        Assert.Equal(new[] { 1, 2 }, entered);
        var (again, left) = m.Update(new[] { 2, 3 });
        Assert.Equal(new[] { 3 }, again);
        Assert.Equal(new[] { 1 }, left);
    }

    [Fact]
    public void ClearHandsBackEveryMember()
    {
        var m = new Membership<int>();
        m.Update(new[] { 4, 5 });
        // Clear returns every member in no set order, hence the sort, and the members count as new
        // on the next update.
        var all = m.Clear();
        all.Sort();
        Assert.Equal(new[] { 4, 5 }, all);
        Assert.Empty(m.Inside);
        Assert.Equal(new[] { 4 }, m.Update(new[] { 4 }).entered);
    }
}
