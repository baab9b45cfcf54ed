// Stand-in for the outside formula evaluator library (namespace OracleEvaluator), which cannot be
// had here. It parses and computes in decimal: + - * /, unary minus, parentheses, decimal literals
// and variables such as #VALUE_DEBT# (letters, digits, '_' and '#'), with only the members that
// CovenantCheck calls. A syntax error, a variable with no value or a division by zero throws.
using System;
using System.Collections;
using System.Globalization;

namespace OracleEvaluator
{
    public class ExpressionInfo
    {
        /// <summary>
        /// One key per variable, as written in the expression.
        /// </summary>
        public Hashtable SymbolTable = new Hashtable();
        /// <summary>
        /// The parsed expression, for Evaluator.EvaluateExpression.
        /// </summary>
        public object Root;
    }

    public class Evaluator
    {
        private string mExpression;
        private int mPos;
        private ExpressionInfo mInfo;

        public Evaluator(string expression)
        {
            mExpression = expression ?? "";
        }

        public ExpressionInfo Analyze()
        {
            mInfo = new ExpressionInfo();
            mPos = 0;
            mInfo.Root = ParseSum();
            if (Peek() != '\0')
                throw new FormatException("Unexpected '" + Peek() + "' at " + mPos + " in " + mExpression);
            return mInfo;
        }

        public static object EvaluateExpression(object root, Hashtable variables)
        {
            return ((Func<Hashtable, decimal>)root)(variables);
        }

        #region parser
        private Func<Hashtable, decimal> ParseSum()
        {
            Func<Hashtable, decimal> left = ParseProduct();
            while (Peek() == '+' || Peek() == '-')
            {
                char op = mExpression[mPos++];
                Func<Hashtable, decimal> l = left, r = ParseProduct();
                left = op == '+' ? (Func<Hashtable, decimal>)(v => l(v) + r(v)) : v => l(v) - r(v);
            }
            return left;
        }

        private Func<Hashtable, decimal> ParseProduct()
        {
            Func<Hashtable, decimal> left = ParseFactor();
            while (Peek() == '*' || Peek() == '/')
            {
                char op = mExpression[mPos++];
                Func<Hashtable, decimal> l = left, r = ParseFactor();
                left = op == '*' ? (Func<Hashtable, decimal>)(v => l(v) * r(v)) : v => l(v) / r(v);
            }
            return left;
        }

        private Func<Hashtable, decimal> ParseFactor()
        {
            char c = Peek();
            if (c == '-')
            {
                mPos++;
                Func<Hashtable, decimal> f = ParseFactor();
                return v => -f(v);
            }
            if (c == '(')
            {
                mPos++;
                Func<Hashtable, decimal> inner = ParseSum();
                if (Peek() != ')')
                    throw new FormatException("Missing ')' at " + mPos + " in " + mExpression);
                mPos++;
                return inner;
            }
            int start = mPos;
            if (char.IsDigit(c) || c == '.')
            {
                while (mPos < mExpression.Length && (char.IsDigit(mExpression[mPos]) || mExpression[mPos] == '.'))
                    mPos++;
                decimal number = decimal.Parse(mExpression.Substring(start, mPos - start), CultureInfo.InvariantCulture);
                return v => number;
            }
            while (mPos < mExpression.Length && (char.IsLetterOrDigit(mExpression[mPos]) || mExpression[mPos] == '_' || mExpression[mPos] == '#'))
                mPos++;
            if (mPos == start)
                throw new FormatException("Unexpected '" + c + "' at " + mPos + " in " + mExpression);
            string name = mExpression.Substring(start, mPos - start);
            mInfo.SymbolTable[name] = null;
            return v =>
            {
                if (v[name] == null)
                    throw new ArgumentException("No value for " + name);
                return Convert.ToDecimal(v[name]);
            };
        }

        /// <summary>
        /// The next character that is not a space, '\0' at the end.
        /// </summary>
        private char Peek()
        {
            while (mPos < mExpression.Length && char.IsWhiteSpace(mExpression[mPos]))
                mPos++;
            return mPos < mExpression.Length ? mExpression[mPos] : '\0';
        }
        #endregion
    }
}
