/*
 * Checks that Main returns 1 for FULL without a userid, and that Run returns null for SQL_QUERY.
 */
using System.Threading.Tasks;
using Xunit;

public class ProgramTests
{
    [Fact]
    public async Task A_wrong_or_missing_argument_gives_the_usage()
    {
        Assert.Equal(1, Program.Main(new[] { "FULL" }));
        Assert.Null(await Program.Run(null, null, null, new[] { "SQL_QUERY", "0000001" }));
    }
}
