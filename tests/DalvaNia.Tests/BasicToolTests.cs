using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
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
            // The same under a culture with a decimal comma.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(3, new Arithmetic("SQRT(T)*2").getValue(2250, new List<int>()), 6);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FunctionsAreTheirOwnAndTheirErrorsStay()
        {
            // A hyperbolic function is not the plain one whose name it starts with.
            var cosh = new Arithmetic("COSH(1)");
            Assert.Equal(Math.Cosh(1), cosh.getValue(0, new List<int>()), 6);
            Assert.False(cosh.IsError);
            // An error in a function's argument stays an error; so is a function without its bracket.
            foreach (string text in new[] { "ABS(2**3)+1", "ABS5" })
            {
                var wrong = new Arithmetic(text);
                wrong.getValue(0, new List<int>());
                Assert.True(wrong.IsError, text);
            }
            // The second calculator: its hyperbolic functions, and each product or sum computed where it stands.
            Assert.Equal(2, new Arithmetic2("COSH(0)*2").getValue(0), 6);
            Assert.Equal(42, new Arithmetic2("2*3+12*3").getValue(0), 6);
            Assert.Equal(32, new Arithmetic2("5+6+15+6").getValue(0), 6);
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
