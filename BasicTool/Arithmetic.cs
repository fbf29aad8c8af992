/*
 * Evaluates a text formula over a time variable T and loop variables I, J and K. The constructor
 * normalises and screens the formula once. Each getValue call then substitutes seconds and loop
 * indexes into a copy. Processing replaces every recognised function call with its numeric value,
 * recursing into the arguments, and DataTable.Compute evaluates the plain arithmetic left over.
 * IsError is shared by all three steps and nothing in the class clears it, so once set it stays
 * set for later calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace BasicTool
{
    public class Arithmetic
    {
        private string ExpressionT;
        /// <summary>
        /// Set by getValue for an empty formula and by Processing for missing or unbalanced
        /// brackets, an unparsable result or an exception.
        /// </summary>
        public bool IsError;
        public string ErrorInfo = "";

        /// <summary>
        /// The trimmed, upper-cased formula is stored first. A scratch copy ep is then stripped of
        /// every function name and of the letters T, I, J and K. If ValidateString.HasAlfabets
        /// still reports true for what remains, the formula is emptied so that getValue flags an
        /// error. Blank input is stored as empty at once.
        /// </summary>
        public Arithmetic(string ep)
        {
            ep = ep.Trim().ToUpper();
            this.ExpressionT = ep;
            if(ep == "")
            {
                return;
            }

            // Names that contain other names go first (ARCCOS and COSH before COS, SINH before
            // SIN, ARCTAN and TANH before TAN) so no stray letters remain. All names go before the
            // single letters below, since dropping T first would turn TAN into AN.
            ep = ep.Replace("ABS", "");
            ep = ep.Replace("ARCCOS", "");
            ep = ep.Replace("ARCSIN", "");
            ep = ep.Replace("ARCTAN", "");
            ep = ep.Replace("COSH", "");
            ep = ep.Replace("COS", "");
            ep = ep.Replace("SINH", "");
            ep = ep.Replace("SIN", "");
            ep = ep.Replace("TANH", "");
            ep = ep.Replace("TAN", "");
            ep = ep.Replace("ROUND", "");
            ep = ep.Replace("EXP", "");
            ep = ep.Replace("LOG", "");
            ep = ep.Replace("LN", "");
            ep = ep.Replace("SQRT", "");
            ep = ep.Replace("POW", "");

            ep = ep.Replace("T", "");
            ep = ep.Replace("I", "");
            ep = ep.Replace("J", "");
            ep = ep.Replace("K", "");

            if (ValidateString.HasAlfabets(ep))
            {
                this.ExpressionT = "";
                return;
            }
            
            ExpressionT = ExpressionT.Replace("ARCTAN", "arctan");
            ExpressionT = ExpressionT.Replace("TAN", "tan");
            ExpressionT = ExpressionT.Replace("TANH", "tanh");
            ExpressionT = ExpressionT.Replace("SQRT", "sqrt");
            ExpressionT = ExpressionT.Replace("SIN", "sin");
            ExpressionT = ExpressionT.Replace("ARCSIN", "arcsin");
        }

        /// <summary>
        /// time is in milliseconds. LoopIndex is read from its end: the last element fills I, the
        /// one before it J, the one before that K, and any of I, J, K left without a value become
        /// 0. Example: time 1500 and LoopIndex [2, 5] turn I*T+J into 5*1.5+2.
        /// </summary>
        public double getValue(double time, List<int> LoopIndex)
        {
            if(ExpressionT == "")
            {
                IsError = true;
                return 0;
            }

            double seconds = time / 1000;
            string te = ExpressionT;
            // Invariant culture keeps the decimal separator a '.', which Processing skips over as
            // part of a number.
            te = te.Replace("T", seconds.ToString(CultureInfo.InvariantCulture));

            int loopCount = 0;
            for (int i = LoopIndex.Count - 1; i >= 0; i--)
            {
                te = te.Replace(((char)('I' + loopCount)).ToString(), LoopIndex[i].ToString());
                loopCount++;
            }
            for (int i = 3 - LoopIndex.Count; i > 0; i--)
            {
                te = te.Replace(((char)('I' + loopCount)).ToString(), "0");
                loopCount++;
            }

            // Turns the lower-cased name pieces back into the upper-case names that Processing
            // matches.
            te = te.ToUpper();

            return Processing(te);
        }

        /// <summary>
        /// Scans left to right, replacing each function call in place by its value as
        /// invariant-culture text, with its argument evaluated by a recursive call; what is left
        /// goes to DataTable.Compute. Example: SQRT(POW(3,2)+7) recurses on POW(3,2)+7, where POW
        /// becomes 9 and Compute gives 16, so the call becomes 4.
        /// </summary>
        public double Processing(string substr)
        {
            //关键字的处理----------------------开始
            for (int i = 0; i < substr.Length; i++)
            {
                int ch = substr[i];
                // Codes 40 to 57 are ( ) * + - . / and the digits. 44, the comma, is left out, so
                // it reaches the keyword test, matches nothing and stays for POW or Compute.
                if (ch >= 40 && ch <= 57 && ch != 44) //数字，小括号，加减乘除，点
                {
                    continue;
                }
                //数字-----------------------------结束

                if (substr.IndexOf("ABS", i) == i ||
                substr.IndexOf("ARCCOS", i) == i ||
                substr.IndexOf("ARCSIN", i) == i ||
                substr.IndexOf("ARCTAN", i) == i ||
                substr.IndexOf("COS", i) == i ||
                substr.IndexOf("COSH", i) == i ||
                substr.IndexOf("SIN", i) == i ||
                substr.IndexOf("SINH", i) == i ||
                substr.IndexOf("TAN", i) == i ||
                substr.IndexOf("TANH", i) == i ||
                substr.IndexOf("ROUND", i) == i ||
                substr.IndexOf("EXP", i) == i ||
                substr.IndexOf("LOG", i) == i ||
                substr.IndexOf("LN", i) == i ||
                substr.IndexOf("SQRT", i) == i ||
                substr.IndexOf("POW", i) == i) //判断关键词是否存在
                {
                    // find the scope of brackets
                    int count = 0;
                    // last starts at the first '(' at or after the name and advances until the
                    // depth returns to zero, stopping on the matching ')'. With no '(' it is -1
                    // and the loop never runs; if the brackets never balance it stops at
                    // substr.Length with count above zero.
                    int last = substr.IndexOf("(", i);
                    for (; last >= 0 && last < substr.Length; last++)
                    {
                        if (substr[last] == '(')
                            ++count;
                        if (substr[last] == ')')
                            --count;
                        if (count == 0)
                            break;
                    }
                    // parentheses check failed, or no bracket at all
                    if (count != 0 || last < 0)
                    {
                        // Either failure flags an error and ends the scan; the text as it stands
                        // still goes to Compute below.
                        this.IsError = true;
                        break;
                    }
                    if (substr.IndexOf("POW", i) != i)
                    {
                        // te is the text strictly between the '(' and its matching ')'.
                        string te = substr.Substring(substr.IndexOf("(", i) + 1, last - substr.IndexOf("(", i) - 1);
                        double a = Processing(te);
                        // Each branch removes the call from name through ')' and inserts the
                        // value. After one fires, substr at i starts with that value, so the later
                        // tests fail. Hence ARCCOS and COSH are tested before COS, SINH before SIN
                        // and TANH before TAN, which would otherwise match the longer names.
                        if (substr.IndexOf("ABS", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Abs(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("ARCCOS", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Acos(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("ARCSIN", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Asin(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("ARCTAN", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Atan(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("COSH", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Cosh(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("COS", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Cos(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("SINH", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Sinh(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("SIN", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Sin(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("TANH", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Tanh(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("TAN", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Tan(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("ROUND", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Round(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("EXP", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Exp(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("LOG", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            // LOG is base 10; LN below is the natural logarithm.
                            substr = substr.Insert(i, Math.Log10(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("LN", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Log(a).ToString(CultureInfo.InvariantCulture));
                        }
                        if (substr.IndexOf("SQRT", i) == i)
                        {
                            substr = substr.Remove(i, last - i + 1);
                            substr = substr.Insert(i, Math.Sqrt(a).ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else //POW
                    {
                        // POW splits at the first comma after the name: the text from '(' to that
                        // comma is the base and the text from the comma to the matching ')' is the
                        // exponent, each evaluated recursively. Example: POW(2,3) becomes 8.
                        double a = Processing(substr.Substring(substr.IndexOf("(", i) + 1, substr.IndexOf(",", i) - substr.IndexOf("(", i) - 1));
                        double b = Processing(substr.Substring(substr.IndexOf(",", i) + 1, last - substr.IndexOf(",", i) - 1));
                        substr = substr.Remove(i, last - i + 1);
                        substr = substr.Insert(i, Math.Pow(a, b).ToString(CultureInfo.InvariantCulture));
                    }
                }
            }

            try
            {
                System.Data.DataTable dt = new System.Data.DataTable();
                double result = 0;

                // The text is evaluated as a DataTable expression; a comparison comes back as True
                // or False and is mapped to 1 or 0.
                string computed = dt.Compute(substr, "false").ToString();
                if (computed == "False" || computed == "True")
                {
                    result = bool.Parse(computed) ? 1 : 0;
                }
                else
                {
                    // A failed parse leaves result at 0 and adds to IsError without clearing an
                    // earlier error.
                    IsError |= !double.TryParse(computed, out result);
                }
                return result;
            }
            catch
            {
                // Any exception from Compute, for example on invalid syntax, flags an error and
                // yields 0.
                this.IsError = true;
                return 0;
            }
        }
    }
}
