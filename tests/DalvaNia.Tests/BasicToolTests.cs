using System.Collections.Generic;
using BasicTool;
using Xunit;

namespace DalvaNia.Tests
{
    public class BasicToolTests
    {
        [Fact]
        public void SetPointExpressionUsesTimeAndLoopIndexes()
        {
            var expression = new Arithmetic("2*T + I*10 + J*100 + K");
            // T is in seconds from the milliseconds given; I is the innermost loop index, K the outermost.
            double value = expression.getValue(3000, new List<int> { 1, 2, 3 });
            Assert.False(expression.IsError);
            Assert.Equal(237, value, 6);
            // A loop index that is not running counts as 0.
            Assert.Equal(16, new Arithmetic("2*T+I*10").getValue(3000, new List<int> { 1 }), 6);
            // Comparisons give 1 or 0 (wait and if rely on it).
            Assert.Equal(1, new Arithmetic("T>2").getValue(3000, new List<int>()), 6);
        }

        [Fact]
        public void TextThatIsNoExpressionIsRefused()
        {
            var command = new Arithmetic("ON");
            command.getValue(0, new List<int>());
            Assert.True(command.IsError);
        }
    }
}
