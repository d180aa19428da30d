/*
 * Running with no arguments is expected to print the syntax text, including the /importFromSql and
 * /exportToSQL commands as spelled.
 */
using Xunit;

namespace esmDLibM.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoArgumentsPrintsTheSyntax()
        {
            using (TestEnv env = new TestEnv())
            {
                string output = env.Run();
                Assert.Contains("Syntax:", output);
                Assert.Contains("/importFromSql", output);
                Assert.Contains("/exportToSQL", output);
            }
        }
    }
}
