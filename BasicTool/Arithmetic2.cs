/*
 * Evaluates a formula in the time variable T with a hand-written string-rewriting evaluator. The
 * constructor upper-cases the formula and lower-cases function names once. getValue substitutes
 * seconds for T and calls Calculator, which checks characters and bracket counts, then repeatedly
 * collapses the innermost bracket pair through Calculate, applying a function when a lower-case
 * name precedes the pair. Calculate rewrites bracket-free text pass by pass, splicing each result
 * string over its operator and operands. Detected failures surface through IsError, ErrorInfo and
 * a result of 0.
 */
using System;

namespace BasicTool
{
    public class Arithmetic2
    {
        /// <summary>
        /// Upper-cased formula with function names lower-cased and any other E lowered to e; the
        /// lower case marks names for Calculator and keeps their T away from the substitution in
        /// getValue.
        /// </summary>
        private string ExpressionT;
        /// <summary>
        /// Set on any failure in getValue or Calculator; nothing in this class clears it.
        /// </summary>
        public bool IsError;
        /// <summary>
        /// Calculator stores a message with the exception text; getValue stores its own message
        /// when the text Calculator returns does not parse.
        /// </summary>
        public string ErrorInfo = "";

        public Arithmetic2(string ep)
        {
            this.ExpressionT = ep.ToUpper();
            //关键词统一小写
            this.ExpressionT = this.ExpressionT.Replace("ABS", "abs");
            // Names containing other names are lowered first (ARCCOS and COSH before COS, SINH
            // before SIN, ARCTAN and TANH before TAN), so each name is lowered whole.
            this.ExpressionT = this.ExpressionT.Replace("ARCCOS", "arccos");
            this.ExpressionT = this.ExpressionT.Replace("ARCSIN", "arcsin");
            this.ExpressionT = this.ExpressionT.Replace("ARCTAN", "arctan");
            this.ExpressionT = this.ExpressionT.Replace("COSH", "cosh");
            this.ExpressionT = this.ExpressionT.Replace("COS", "cos");
            this.ExpressionT = this.ExpressionT.Replace("SINH", "sinh");
            this.ExpressionT = this.ExpressionT.Replace("SIN", "sin");
            this.ExpressionT = this.ExpressionT.Replace("TANH", "tanh");
            this.ExpressionT = this.ExpressionT.Replace("TAN", "tan");
            this.ExpressionT = this.ExpressionT.Replace("FLOOR", "floor");
            this.ExpressionT = this.ExpressionT.Replace("EXP", "exp");
            this.ExpressionT = this.ExpressionT.Replace("LOG", "log");
            this.ExpressionT = this.ExpressionT.Replace("LN", "ln");
            this.ExpressionT = this.ExpressionT.Replace("SQRT", "sqrt");
            // E is lowered after EXP, so an E outside any name also becomes a lower-case letter,
            // the only kind of letter filter admits.
            this.ExpressionT = this.ExpressionT.Replace("E", "e");
        }

        /// <summary>
        /// time is in milliseconds, and T becomes the seconds value formatted with the current
        /// culture. num is 0 when the text from Calculator does not parse. Example: time 2500 turns
        /// 2*T into 2*2.5, which evaluates to 5.
        /// </summary>
        public double getValue(double time)
        {
            double seconds = time / 1000;
            string te = this.ExpressionT.Replace("T", seconds.ToString());
            double num;
            if (!double.TryParse(Calculator(te), out num))
            {
                this.ErrorInfo = "运算错误";
                this.IsError = true;
            }
            return num;
        }

        //单目运算符
        private string function(string str, double num)
        {
            // Applies the one-argument function named by str, which must match one of the
            // lower-case names exactly; any other name leaves result at 0. The value is returned
            // as current-culture text for splicing back into the expression.
            double result = 0.0;
            if (str == "abs")
            {
                result = Math.Abs(num);
            }
            else if (str == "arccos")
            {
                result = Math.Acos(num);
            }
            else if (str == "arcsin")
            {
                result = Math.Asin(num);
            }
            else if (str == "arctan")
            {
                result = Math.Atan(num);
            }
            else if (str == "cos")
            {
                result = Math.Cos(num);
            }
            else if (str == "cosh")
            {
                result = Math.Cosh(num);
            }
            else if (str == "exp")
            {
                result = Math.Exp(num);
            }
            else if (str == "floor")
            {
                result = Math.Floor(num);
            }
            else if (str == "log")
            {
                // log is base 10; ln below is the natural logarithm.
                result = Math.Log10(num);
            }
            else if (str == "ln")
            {
                result = Math.Log(num);
            }
            else if (str == "sin")
            {
                result = Math.Sin(num);
            }
            else if (str == "sinh")
            {
                result = Math.Sinh(num);
            }
            else if (str == "sqrt")
            {
                result = Math.Sqrt(num);
            }
            else if (str == "tan")
            {
                result = Math.Tan(num);
            }
            else if (str == "tanh")
            {
                result = Math.Tanh(num);
            }
            return result.ToString();
        }

        private string Calculator(string ep)
        {
            // Empty input, a character that filter rejects, or unequal counts of '(' and ')' all
            // throw, and the catch turns every exception into IsError, a message and the result
            // "0". Only the counts are compared, so order is not checked here: a ')' with no '('
            // before it sends the backward scan below to index -1, which throws.
            try
            {
                if (ep == "")
                {
                    throw new Exception();
                }

                filter(ref ep);//字符串预处理
                if (numOfCharInStr('(', ep) != numOfCharInStr(')', ep))
                {
                    throw new Exception();
                }

                //主要是解决括号和带函数运算的
                while (hasChar(ep, '('))
                {
                    //左目运算符
                    int i;
                    int j;
                    int k;
                    string temp = "";
                    // Each pass takes the first ')' and walks back to the nearest '(', its partner
                    // with no bracket between, so the innermost pair goes first. Example:
                    // sin(2*(1+2)) becomes sin(2*3), and then the sine of 6 replaces the whole
                    // call.
                    j = ep.IndexOf(')');
                    i = j - 1;
                    while (ep[i] != '(')
                    {
                        i--;
                    }
                    k = i;
                    i--;
                    // The run of lower-case letters just before '(' is collected backwards and
                    // reversed into the function name. i ends one before the name, so i + 1 is
                    // where the name starts, or the '(' itself when there is no name.
                    while (i >= 0 && i < ep.Length && ep[i] >= 'a' && ep[i] <= 'z')
                    {
                        temp += ep[i];
                        i--;
                    }
                    reverseStr(ref temp);
                    // With a name, the bracket text is calculated, converted to double and passed
                    // to function. Without one, the bracketed group from '(' through ')' is
                    // replaced by the value of its inner text.
                    if (temp != "")
                    {
                        //带函数的，只进行函数计算
                        string result = function(temp, Convert.ToDouble(Calculate(ep.Substring(k + 1, j - k - 1))));
                        // Removes from the name's first letter through ')', j - i characters, and
                        // inserts the function value.
                        ep = ep.Remove(i + 1, j - i).Insert(i + 1, result);
                    }
                    else
                    {
                        //不带函数，只进行括号的计算
                        ep = ep.Remove(i + 1, j - i).Insert(i + 1, Calculate(ep.Substring(i + 2, j - i - 2)));
                    }
                }
                //计算出来
                return Calculate(ep);
            }
            catch (Exception ex)
            {
                // ErrorInfo gets a fixed message followed by the exception text.
                this.ErrorInfo = "运算错误 " + ex.Message;
                this.IsError = true;
            }
            // Reached only after an exception; "0" parses in getValue, so the failure shows only
            // through IsError and ErrorInfo.
            return "0";
        }

        //反转字符串
        private void reverseStr(ref string str)
        {
            char[] charArray = str.ToCharArray();
            Array.Reverse(charArray);
            str = new string(charArray);
        }

        //全角转半角
        private string ToDBC(string input)
        {
            // Maps full-width forms to ASCII: the ideographic space U+3000 becomes a space, and
            // U+FF01 to U+FF5E shift down by 0xFEE0 onto U+0021 to U+007E. Example: full-width '（'
            // U+FF08 becomes '('.
            char[] array = input.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == '\u3000')
                {
                    array[i] = ' ';
                }
                else if (array[i] > '＀' && array[i] < '｟')
                {
                    array[i] = (char)(array[i] - '\uFEE0');
                }
            }
            return new string(array);
        }

        //过滤
        private void filter(ref string eq)
        {
            //全角转半角
            eq = ToDBC(eq);

            // Only lower-case letters, digits and + - * / ^ ( ) . % ! pass; any other character,
            // including a space and any upper-case letter left after substitution, throws. The
            // rebuilt temp equals the converted input, so the method amounts to the conversion
            // plus this check.
            string temp = "";
            char[] c = eq.ToCharArray();
            for (int i = 0; i < eq.Length; i++)
            {
                int ch = c[i];
                //处理数字和小括号和点
                if ((ch >= 'a' && ch <= 'z') ||
                (ch >= '0' && ch <= '9') ||
                  ch == '+' ||
                  ch == '-' ||
                  ch == '*' ||
                  ch == '/' ||
                  ch == '^' ||
                  ch == '(' ||
                  ch == ')' ||
                  ch == '.' ||
                  ch == '%' ||
                  ch == '!')
                {
                    temp += c[i];
                    continue;
                }
                throw new Exception();
            }
            eq = temp;
        }

        //递归求阶乘
        private double F(double n)
        {
            // Negative operands throw, which Calculator catches. Whole numbers recurse down to
            // F(0) = 1, so F(3) = 3 * 2 * 1 * 1 = 6; any other value goes to gam1(n + 1). Example:
            // F(0.5) computes gam1(1.5).
            if (n < 0.0)
            {
                throw new Exception();
            }
            if (n % 1.0 == 0.0)
            {
                //阶乘
                if (n != 0.0)
                {
                    return n * F(n - 1.0);
                }
                return 1.0;
            }
            //伽马函数
            return gam1(n + 1.0);
        }

        //伽马函数
        private double gam1(double x)
        {
            // The 11 coefficients feed the polynomial evaluation below, with the first entry as
            // the highest degree.
            double[] gam_1_data = new double[]
            {
                6.77106E-05,
                -0.0003442342,
                0.0015397681,
                -0.002446748,
                0.0109736958,
                -0.0002109075,
                0.0742379071,
                0.0815782188,
                0.4118402518,
                0.422784337,
                1.0
            };
            int i;
            double ch;
            double value;
            double xc;
            double num;
            // Non-positive arguments throw; F only passes values above 1, so its calls meet this
            // guard.
            if (x <= 0.0)
            {
                throw new Exception();
            }
            // ch is brought into (2, 3] while value collects the matching factor. At or below 1,
            // ch gains 2 and value is 1 / (x(x + 1)). Up to 2, ch gains 1 and value is 1 / x.
            // Above 3, ch steps down by 1 and value is multiplied by each new ch. Example: x = 4.5
            // leaves ch = 2.5 and value = 3.5 * 2.5 = 8.75.
            ch = x;
            if (ch <= 1.0)
            {
                value = 1.0 / (ch * (ch + 1.0));
                ch += 2.0;
            }
            else if (ch <= 2.0)
            {
                value = 1.0 / ch;
                ch += 1.0;
            }
            else if (ch <= 3.0)
            {
                value = 1.0;
            }
            else
            {
                value = 1.0;
                while (ch > 3.0)
                {
                    ch -= 1.0;
                    value *= ch;
                }
            }
            // xc lies in (0, 1]; Horner's rule evaluates the polynomial in xc, and the product
            // with value is the result.
            xc = ch - 2.0;
            num = gam_1_data[0];
            for (i = 1; i <= 10; i++)
            {
                num = num * xc + gam_1_data[i];
            }
            num *= value;
            return num;
        }

        //计算
        private string Calculate(string ep)
        {
            // Rewrites bracket-free text in three passes, each repeating while its operators
            // remain: ^ and ! first, then *, / and %, then + and -. Every step reads the number on
            // each side of an operator and splices the result text over that span. Precedence
            // comes only from the pass order, and operators within a pass are taken left to right.
            // c is rebuilt after every splice because the positions shift.
            char[] c = ep.ToCharArray();

            while (hasChar(ep, '^') || hasChar(ep, '!'))
            {
                for (int m = 0; m < c.Length; m++)
                {
                    if (c[m] == '^')
                    {
                        int baseIndex, powerIndex;
                        double powbase, power;

                        string baseString = "";
                        string powerString = "";
                        string temp = "";
                        string temp2 = "";

                        // The base is made of digits and dots read backwards from just before '^',
                        // then reversed. A '-' in front becomes its sign only at the start or when
                        // not preceded by a digit: -2^2 gives 4, while in 5-2^2 the '-' stays a
                        // subtraction and the text becomes 5-4.
                        baseIndex = m - 1;
                        while (baseIndex >= 0 && baseIndex < c.Length &&
                        ((c[baseIndex] >= '0' && c[baseIndex] <= '9') || c[baseIndex] == '.'))
                        {
                            baseString += c[baseIndex];
                            baseIndex--;
                        }
                        powerIndex = baseIndex;
                        char[] baseChararray = baseString.ToCharArray();
                        Array.Reverse(baseChararray);
                        baseString = new string(baseChararray);
                        if (powerIndex >= 0 && powerIndex < c.Length && c[powerIndex] == '-' &&
                        (!(powerIndex > 0 && powerIndex < c.Length && c[powerIndex - 1] >= '0' && c[powerIndex - 1] <= '9')))
                        {
                            baseString = "-" + baseString;
                        }

                        // The exponent is an optional '-' right after '^', then digits and dots.
                        // Example: 2^-1 becomes 0.5.
                        powerIndex = baseIndex = m + 1;

                        if(powerIndex >= 0 && powerIndex < c.Length && c[powerIndex] == '-') {baseIndex++;}
                        while (baseIndex >= 0 && baseIndex < c.Length &&
                        ((c[baseIndex] >= '0' && c[baseIndex] <= '9') || c[baseIndex] == '.'))
                        {
                            powerString += c[baseIndex];
                            baseIndex++;
                        }
                        if (powerIndex >= 0 && powerIndex < c.Length && c[powerIndex] == '-')
                        {
                            powerString = "-" + powerString;
                        }

                        temp2 = baseString + "^" + powerString;
                        powbase = Convert.ToDouble(baseString);
                        power = Convert.ToDouble(powerString);
                        temp = Math.Pow(powbase, power).ToString();
                        // The removed span starts at the base, sign included, and has the length
                        // of base^exponent as read, so it covers exactly the operands and
                        // operator. Example: 2^3^2 becomes 8^2 and then 64, working left to right.
                        ep = ep.Remove(m - baseString.Length, temp2.Length).Insert(m - baseString.Length, temp);
                        // The for loop carries on at the next m over the new array, and the while
                        // scans again if any ^ or ! remain.
                        c = ep.ToCharArray();

                    }
                    else if (c[m] == '!')
                    {
                        // The operand of '!' is read like the base of '^', sign included, and F
                        // computes the value; a negative operand makes F throw. Example: 3!
                        // becomes 6.
                        int baseIndex = m - 1;
                        double @base;
                        string baseString = "";
                        string temp2 = "";
                        for (; baseIndex >= 0 && baseIndex < c.Length &&
                        ((c[baseIndex] >= '0' && c[baseIndex] <= '9') || c[baseIndex] == '.'); baseIndex--)
                        {
                            baseString += c[baseIndex];
                        }
                        int signIndex = baseIndex;
                        char[] baseCharArray = baseString.ToCharArray();
                        Array.Reverse(baseCharArray);
                        baseString = new string(baseCharArray);
                        if (signIndex >= 0 && signIndex < c.Length && c[signIndex] == '-' &&
                        (!(signIndex > 0 && signIndex < c.Length && c[signIndex - 1] >= '0' && c[signIndex - 1] <= '9')))
                        {
                            baseString = "-" + baseString;
                        }
                        temp2 = baseString + "!";
                        @base = Convert.ToDouble(baseString);
                        string temp = F(@base).ToString();
                        ep = ep.Remove(m - baseString.Length, temp2.Length).Insert(m - baseString.Length, temp);
                        c = ep.ToCharArray();
                    }
                }
            }

            // Same reading rules for *, / and %, where % is the remainder of C#'s double %
            // operator. Example: 7%3*2 becomes 1*2, then 2.
            while (this.hasChar(ep, '*') || this.hasChar(ep, '/') || this.hasChar(ep, '%'))
            {
                for (int j = 0; j < c.Length; j++)
                {
                    int leftIndex, rightIndex;
                    double left, right;

                    string leftString = "";
                    string rightString = "";
                    string temp = "";
                    string temp2 = "";

                    switch (c[j])
                    {
                        //乘法
                        case '*':
                            //左目
                            leftIndex = j - 1;
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                leftString += c[leftIndex];
                                leftIndex--;
                            }
                            rightIndex = leftIndex;
                            char[] leftCharArray = leftString.ToCharArray();
                            Array.Reverse(leftCharArray);
                            leftString = new string(leftCharArray);
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-' &&
                            (!(rightIndex > 0 && rightIndex < c.Length && c[rightIndex - 1] >= '0' && c[rightIndex - 1] <= '9')))
                            {
                                leftString = "-" + leftString;
                            }
                            //右目
                            rightIndex = leftIndex = j + 1;
                            // The right operand may carry its own '-' right after the operator:
                            // 4*-2 becomes -8.
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-') { leftIndex ++; }
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                rightString += c[leftIndex];
                                leftIndex++;
                            }
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-')
                            {
                                rightString = "-" + rightString;
                            }

                            temp2 = leftString + "*" + rightString;
                            left = Convert.ToDouble(leftString);
                            right = Convert.ToDouble(rightString);
                            temp = (left * right).ToString();
                            ep = ep.Remove(j - leftString.Length, temp2.Length).Insert(j - leftString.Length, temp);
                            c = ep.ToCharArray();
                        break;

                        case '/':
                            leftIndex = j - 1;
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                leftString += c[leftIndex];
                                leftIndex--;
                            }
                            rightIndex = leftIndex;
                            char[] leftCharArray2 = leftString.ToCharArray();
                            Array.Reverse(leftCharArray2);
                            leftString = new string(leftCharArray2);
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-' &&
                            (!(rightIndex > 0 && rightIndex < c.Length && c[rightIndex - 1] >= '0' && c[rightIndex - 1] <= '9')))
                            {
                                leftString = "-" + leftString;
                            }
                            //右目
                            rightIndex = leftIndex = j + 1;
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-') { leftIndex++; }
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                rightString += c[leftIndex];
                                leftIndex++;
                            }
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-')
                            {
                                rightString = "-" + rightString;
                            }

                            temp2 = leftString + "/" + rightString;
                            left = Convert.ToDouble(leftString);
                            right = Convert.ToDouble(rightString);
                            // Division uses double arithmetic, so a zero divisor gives an infinity
                            // or NaN rather than an exception.
                            temp = (left / right).ToString();
                            ep = ep.Remove(j - leftString.Length, temp2.Length).Insert(j - leftString.Length, temp);
                            c = ep.ToCharArray();
                            break;

                        case '%':
                            leftIndex = j - 1;
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                leftString += c[leftIndex];
                                leftIndex--;
                            }
                            rightIndex = leftIndex;
                            char[] leftCharArray3 = leftString.ToCharArray();
                            Array.Reverse(leftCharArray3);
                            leftString = new string(leftCharArray3);
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-' &&
                            (!(rightIndex > 0 && rightIndex < c.Length && c[rightIndex - 1] >= '0' && c[rightIndex - 1] <= '9')))
                            {
                                leftString = "-" + leftString;
                            }
                            //右目
                            rightIndex = leftIndex = j + 1;
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-') { leftIndex++; }
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                rightString += c[leftIndex];
                                leftIndex++;
                            }
                            if (rightIndex >= 0 && rightIndex < c.Length && c[rightIndex] == '-')
                            {
                                rightString = "-" + rightString;
                            }

                            temp2 = leftString + "%" + rightString;
                            left = Convert.ToDouble(leftString);
                            right = Convert.ToDouble(rightString);
                            temp = (left % right).ToString();
                            ep = ep.Remove(j - leftString.Length, temp2.Length).Insert(j - leftString.Length, temp);
                            c = ep.ToCharArray();
                            break;

                        default:
                            continue;
                    }
                }
            }

            // The loop test uses hasChar, which counts a '-' only after a digit. A lone leading
            // minus, such as the -2 left by 3-5, therefore ends the pass instead of keeping it
            // running.
            while (hasChar(ep, '+') || hasChar(ep, '-'))
            {
                for (int i = 0; i < c.Length; i++)
                {
                    int leftIndex, RightIndex;
                    double left, right;

                    string leftString = "";
                    string rightString = "";
                    string temp = "";
                    string temp2 = "";

                    switch (c[i])
                    {
                        //加法

                        case '+':
                            //左目
                            leftIndex = i - 1;
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                leftString += c[leftIndex];
                                leftIndex--;
                            }
                            RightIndex = leftIndex;
                            //反转
                            char[] leftCharArray = leftString.ToCharArray();
                            Array.Reverse(leftCharArray);
                            leftString = new string(leftCharArray);
                            //判断负号
                            if (RightIndex >= 0 && RightIndex < c.Length && c[RightIndex] == '-' &&
                            (!(RightIndex > 0 && RightIndex < c.Length && c[RightIndex - 1] >= '0' && c[RightIndex - 1] <= '9')))
                            {
                                leftString = "-" + leftString;
                            }

                            //右目
                            RightIndex = leftIndex = i + 1;
                            if (RightIndex >= 0 && RightIndex < c.Length && c[RightIndex] == '-') { leftIndex ++; }
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                rightString += c[leftIndex];
                                leftIndex++;
                            }
                            //判断负号
                            if (RightIndex >= 0 && RightIndex < c.Length && c[RightIndex] == '-')
                            {
                                rightString = "-" + rightString;
                            }

                            temp2 = leftString + "+" + rightString;
                            left = Convert.ToDouble(leftString);
                            right = Convert.ToDouble(rightString);
                            temp = (left + right).ToString();
                            // Example: for -2+3 the left operand takes the leading sign, so the
                            // span -2+3 from index 0 becomes 1.
                            ep = ep.Remove(i - leftString.Length, temp2.Length).Insert(i - leftString.Length, temp);
                            //字符串发生改变要重新数组化
                            c = ep.ToCharArray();
                            break;

                        case '-':
                            leftIndex = i - 1;
                            while (leftIndex >= 0 && leftIndex < c.Length &&
                            ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                            {
                                leftString += c[leftIndex];
                                leftIndex--;
                            }
                            // A '-' with no digits before it is a sign, not a subtraction; it is
                            // skipped here and read as part of the neighbouring operand. Example:
                            // 1-2-3 becomes -1-3, whose second '-' has 1 on its left with the
                            // leading '-' as sign, giving -4.
                            if (leftString != "")
                            {
                                RightIndex = leftIndex;
                                char[] leftCharArray2 = leftString.ToCharArray();
                                Array.Reverse(leftCharArray2);
                                leftString = new string(leftCharArray2);
                                if (RightIndex >= 0 && RightIndex < c.Length && c[RightIndex] == '-' &&
                                (!(RightIndex > 0 && RightIndex < c.Length && c[RightIndex - 1] >= '0' && c[RightIndex - 1] <= '9')))
                                {
                                    leftString = "-" + leftString;
                                }
                                RightIndex = leftIndex = i + 1;
                                if (RightIndex >= 0 && RightIndex < c.Length && c[RightIndex] == '-') { leftIndex ++; }
                                while (leftIndex >= 0 && leftIndex < c.Length &&
                                ((c[leftIndex] >= '0' && c[leftIndex] <= '9') || c[leftIndex] == '.'))
                                {
                                    rightString += c[leftIndex];
                                    leftIndex++;
                                }
                                if (RightIndex >= 0 && RightIndex < c.Length && c[RightIndex] == '-')
                                {
                                    rightString = "-" + rightString;
                                }
                                temp2 = leftString + "-" + rightString;
                                left = Convert.ToDouble(leftString);
                                right = Convert.ToDouble(rightString);
                                temp = (left - right).ToString();
                                ep = ep.Remove(i - leftString.Length, temp2.Length).Insert(i - leftString.Length, temp);
                                c = ep.ToCharArray();
                            }
                            break;

                        default:
                            continue;
                    }
                }
            }
            return ep;
        }

        //判断字符str串里面是否有c字符
        private bool hasChar(string str, char c)
        {
            // For '-', only a minus directly after a digit counts, that is, a subtraction; a sign
            // at the start or after another operator is ignored. Any other character counts
            // wherever it appears.
            char[] charArray = str.ToCharArray();
            if (c == '-')
            {
                //负数的判断
                for (int i = 1; i < charArray.Length; i++)
                {
                    if (charArray[i] == c && (charArray[i - 1] >= '0' && charArray[i - 1] <= '9'))
                    {
                        return true;
                    }
                }
            }
            else
            {
                for (int j = 0; j < charArray.Length; j++)
                {
                    if (charArray[j] == c)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //统计字符串中某个字母的个数
        private int numOfCharInStr(char c, string str)
        {
            // Counts every occurrence of c; Calculator compares only the totals for '(' and ')'.
            int num = 0;
            foreach (char c2 in str.ToCharArray())
            {
                if (c2 == c)
                {
                    num++;
                }
            }
            return num;
        }
    }
}
