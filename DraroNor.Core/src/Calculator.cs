using System.Globalization;

namespace DraroNor.Core;

/// <summary>Thrown when the calculator cannot evaluate an expression. The message is shown to the
/// user verbatim (for example "Cannot divide by zero" or "Missing )"), so keep it plain English.</summary>
public sealed class CalcException : Exception
{
    public CalcException(string m) : base(m) { }
}

/// <summary>
/// A scientific-calculator expression evaluator: a recursive-descent parser over the
/// operator-precedence ladder:
/// 
///     addition / subtraction
///       multiplication / division  (and implied multiplication)
///         unary minus, power ^     (right-associative, binds tighter than unary minus)
///           postfix n! n%
///             brackets, numbers, π, e, functions, Ans
///
/// Everything is a double. In degree mode the trig functions work in degrees and their inverses
/// return degrees, which is what "deg" on a calculator has always meant; in radian mode they work
/// in radians. Overflow, division by zero and out-of-range arguments throw CalcException.
/// </summary>
public static class CalcEngine
{
    /// <summary>The last result — what the Ans key inserts.</summary>
    public static double LastAnswer { get; set; }

    /// <summary>
    /// Evaluates an expression such as "sin(30)+2^3" and returns the value in "deg" units when
    /// <paramref name="degrees"/> is set, "rad" otherwise. Accepts the usual calculator spellings:
    /// × ÷ − π √ as well as * / - pi sqrt.
    /// </summary>
    public static double Evaluate(string expression, bool degrees)
    {
        // Each call builds a fresh parser, so nothing but LastAnswer carries over between
        // evaluations.
        var p = new Parser(expression, degrees);
        double r = p.ParseExpression();
        // A parse that stops early, as at a stray ")" in "2)", leaves text unread and is rejected
        // here rather than returning a partial value.
        if (!p.AtEnd) throw new CalcException("Invalid expression");
        // Math.Pow and Math.Exp can overflow to infinity without throwing, so the final result is
        // checked once here.
        if (double.IsNaN(r) || double.IsInfinity(r)) throw new CalcException("Overflow");
        return r == 0 ? 0 : r; // also normalises -0 to 0
    }

    /// <summary>How a result is shown: up to 12 significant digits, no trailing zeros, "E" for
    /// exponents.</summary>
    public static string Format(double v)
    {
        if (v == 0) return "0";
        // G12 gives "1.5E+20" and "1E-05"; the replacements turn these into "1.5E20" and "1E-5".
        return v.ToString("G12", CultureInfo.InvariantCulture).Replace("E+", "E").Replace("E-0", "E-").Replace("E0", "E");
    }

    private static double Ans => LastAnswer;

    /// <summary>Recursive-descent parser. "√" and "π" are rewritten to "sqrt" and "pi" up front, so
    /// both spellings meet in the lexer.</summary>
    private sealed class Parser
    {
        private readonly string _s;
        private int _i;
        private readonly bool _deg;
        /// <summary>
        /// Normalising "*" and "/" to "×" and "÷" lets the term loop test a single character for
        /// each operator.
        /// </summary>
        public Parser(string s, bool deg) { _s = s.Replace("*", "×").Replace("/", "÷").Replace("−", "-").Replace("–", "-").Replace("π", "pi").Replace("√", "sqrt "); _deg = deg; }

        /// <summary>
        /// Skipping trailing spaces first means "2+3  " still counts as fully consumed.
        /// </summary>
        public bool AtEnd { get { Skip(); return _i >= _s.Length; } }
        private void Skip() { while (_i < _s.Length && _s[_i] == ' ') _i++; }
        private char Peek { get { Skip(); return _i < _s.Length ? _s[_i] : '\0'; } }

        public double ParseExpression()
        {
            double v = ParseTerm();
            for (;;)
            {
                char c = Peek;
                if (c == '+') { _i++; v += ParseTerm(); }
                else if (c == '-') { _i++; v -= ParseTerm(); }
                else break;
            }
            return v;
        }

        private double ParseTerm()
        {
            double v = ParseUnary();
            for (;;)
            {
                char c = Peek;
                if (c == '×') { _i++; v *= ParseUnary(); }
                else if (c == '÷') { _i++; double d = ParseUnary(); if (d == 0) throw new CalcException("Cannot divide by zero"); v /= d; }
                else if (c == '(' || char.IsDigit(c) || c == '.' || char.IsLetter(c)) v *= ParseUnary(); // implied ×: 2pi, 3(4+1), 2sin(90)
                else break;
            }
            return v;
        }

        private double ParseUnary()
        {
            char c = Peek;
            if (c == '-') { _i++; return -ParseUnary(); }
            if (c == '+') { _i++; return ParseUnary(); }
            return ParsePower();
        }

        private double ParsePower() // right-associative and binds tighter than the unary minus, so -2^2 = -(2^2)
        {
            double v = ParsePostfix();
            // The exponent goes through ParseUnary, so "2^-1" is 0.5 and "2^3^2" nests to the
            // right as 2^9.
            if (Peek == '^') { _i++; double e = ParseUnary(); return Pow(v, e); }
            return v;
        }

        /// <summary>
        /// A negative base with a fractional exponent, such as (-8)^(1/3), gives NaN from Math.Pow
        /// and is reported here; overflow to infinity is left for Evaluate.
        /// </summary>
        private static double Pow(double b, double e) { double r = Math.Pow(b, e); if (double.IsNaN(r)) throw new CalcException("Result is not a real number"); return r; }

        private double ParsePostfix()
        {
            double v = ParsePrimary();
            for (;;)
            {
                char c = Peek;
                if (c == '!') { _i++; v = Factorial(v); }
                else if (c == '%') { _i++; v /= 100; }
                else break;
            }
            return v;
        }

        private static double Factorial(double v)
        {
            // The 1e-9 tolerance accepts values like 5.0000000001 that come from earlier rounding
            // and treats them as 5.
            if (v < 0 || Math.Abs(v - Math.Round(v)) > 1e-9) throw new CalcException("Factorial needs a whole number, 0 or more");
            // 170! is the largest factorial a double can hold; 171! would overflow to infinity.
            if (v > 170) throw new CalcException("Overflow");
            int n = (int)Math.Round(v); double r = 1;
            for (int i = 2; i <= n; i++) r *= i;
            return r;
        }

        private double ParsePrimary()
        {
            char c = Peek;
            if (c == '(') { _i++; double v = ParseExpression(); if (Peek != ')') throw new CalcException("Missing )"); _i++; return v; }
            if (char.IsDigit(c) || c == '.')
            {
                // This scan accepts several dots, so "1.2.3" reaches TryParse and fails as
                // "Invalid number".
                int start = _i; while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                if (!double.TryParse(_s[start.._i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) throw new CalcException("Invalid number");
                // The E is taken as an exponent only when digits follow, optionally after a sign;
                // otherwise "2e" stays implied multiplication by Math.E.
                if (_i < _s.Length && (_s[_i] == 'E' || _s[_i] == 'e') && _i + 1 < _s.Length && (char.IsDigit(_s[_i + 1]) || ((_s[_i + 1] == '+' || _s[_i + 1] == '-') && _i + 2 < _s.Length && char.IsDigit(_s[_i + 2]))))
                {
                    int es = _i + 1; _i += 2; // exponent text starts after the E and keeps its sign
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                    // The exponent is applied as a power of ten, so "1.5E3" is 1.5 × 10^3 = 1500.
                    v *= Math.Pow(10, double.Parse(_s[es.._i], CultureInfo.InvariantCulture));
                }
                return v;
            }
            if (char.IsLetter(c))
            {
                // The name runs over every letter, so "sinpi" is read as one unknown name, not sin
                // followed by pi.
                int start = _i; while (_i < _s.Length && char.IsLetter(_s[_i])) _i++;
                string name = _s[start.._i].ToLowerInvariant();
                if (name == "pi") return Math.PI;
                if (name == "e") return Math.E;
                if (name == "ans") return Ans;
                // √ written straight before a number or π takes that operand; any other name must be
                // a function call, since a bare unknown name has no value.
                if (name == "sqrt" && Peek != '(') return Apply(name, ParsePrimary());
                if (Peek != '(') throw new CalcException("Invalid expression");
                _i++; double arg = ParseExpression(); if (Peek != ')') throw new CalcException("Missing )"); _i++;
                return Apply(name, arg);
            }
            throw new CalcException(c == '\0' ? "Incomplete expression" : "Invalid expression");
        }

        private double Apply(string f, double a)
        {
            double Rad(double x) => _deg ? x * Math.PI / 180 : x;          // degrees → radians for the maths
            double Out(double x) => _deg ? x * 180 / Math.PI : x;          // and radians → degrees for the results
            switch (f)
            {
                case "sin": return Clean(Math.Sin(Rad(a)));
                case "cos": return Clean(Math.Cos(Rad(a)));
                // At 90° the cosine is about 6e-17, not 0, so the 1e-12 test catches it before tan
                // returns a huge finite value.
                case "tan": if (Math.Abs(Math.Cos(Rad(a))) < 1e-12) throw new CalcException("Undefined"); return Clean(Math.Tan(Rad(a)));
                case "asin": if (a < -1 || a > 1) throw new CalcException("Out of range"); return Clean(Out(Math.Asin(a)));
                case "acos": if (a < -1 || a > 1) throw new CalcException("Out of range"); return Clean(Out(Math.Acos(a)));
                case "atan": return Clean(Out(Math.Atan(a)));
                case "ln": if (a <= 0) throw new CalcException("Out of range"); return Math.Log(a);
                case "log": if (a <= 0) throw new CalcException("Out of range"); return Clean(Math.Log10(a));
                case "sqrt": if (a < 0) throw new CalcException("Not a real number"); return Math.Sqrt(a);
                case "abs": return Math.Abs(a);
                case "exp": return Math.Exp(a);
                default: throw new CalcException("Unknown function " + f);
            }
        }

        // Round away floating-point dust so sin(90)=1, tan(45)=1 and acos(-1)=180 read as themselves.
        private static double Clean(double v) => Math.Abs(v) < 1e-14 ? 0 : Math.Round(v, 13);
    }
}
