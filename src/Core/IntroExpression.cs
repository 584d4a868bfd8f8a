/*
 * Turns a short formula text into a tree of delegates once, then runs that tree against a scope on
 * each call. TryParse rejects overlong text, lets the nested Parser read the text left to right,
 * and requires that the whole text was consumed. The Parser builds closures level by level: sums,
 * then products, then unary and power, then primary. Any FormatException raised along the way
 * becomes the returned error text. The Parser's only state is its text and one forward-moving
 * position shared by every method, so each Parser reads one string once.
 */
using System.Globalization;

namespace GaldaVio.Core;

/// <summary>
/// A small formula language for the numbers in an intro: <c>index * 20 + sin(t * 4.2) * 12</c>,
/// <c>t / 3 ^ 2</c>. Numbers, the names <c>t</c> (seconds), <c>phase</c>, <c>index</c>, <c>count</c>,
/// <c>pi</c> and <c>e</c>; <c>+ - * / % ^</c>, brackets; and <c>abs, floor, ceil, round, frac, sqrt, sign, exp,
/// min, max, pow, sin, cos, tan, noise, random, step, smoothstep, clamp, mix</c>. Parsed once and
/// kept, so a value is read per frame at no rate of allocation.
/// </summary>
internal sealed class IntroExpression
{
    /// <summary>An expression longer than this isn't one; an intro is a list of numbers, never a program.</summary>
    private const int MaximumLength = 400;

    /// <summary>
    /// The composed closure tree, built once by the parser and never changed; it keeps no per-call
    /// state beyond the scope it is handed.
    /// </summary>
    private readonly Func<IntroExpressionScope, double> _evaluate;

    private IntroExpression(string source, Func<IntroExpressionScope, double> evaluate)
    {
        Source = source;
        _evaluate = evaluate;
    }

    public string Source { get; }

    public double Evaluate(IntroExpressionScope scope)
    {
        var value = _evaluate(scope);
        // NaN and both infinities read as 0, so pow(-8, 0.5), which is NaN, gives 0 rather than
        // spreading into later arithmetic.
        return double.IsFinite(value) ? value : 0;
    }

    /// <summary>
    /// Reads one without a thrown error on a bad one: the parse error, in plain words, in <paramref name="error"/>.
    /// </summary>
    public static IntroExpression TryParse(string source, out string error)
    {
        error = null;
        if (source.Length > MaximumLength)
        {
            error = $"is longer than {MaximumLength} characters";
            return null;
        }

        try
        {
            var parser = new Parser(source);
            var function = parser.ParseExpression();
            // Without this check, "1 2" would parse as 1 and silently drop the rest; instead it
            // fails with "unexpected '2' at 3".
            parser.ExpectEnd();
            return new IntroExpression(source, function);
        }
        catch (FormatException problem)
        {
            // Only FormatException is turned into an error; the parser raises every message below
            // with a 1-based character position.
            error = problem.Message;
            return null;
        }
    }

    /// <summary>A recursive-descent parser: each method reads one level and returns a function of the scope.</summary>
    private sealed class Parser
    {
        private readonly string _text;
        /// <summary>
        /// Index of the next unread character; it only ever moves forward, and every Accept, Expect
        /// and scan loop shares it.
        /// </summary>
        private int _position;

        public Parser(string text)
        {
            _text = text;
        }

        /// <summary>
        /// Lowest precedence, left-associative: the loop folds into left, so "10 - 3 - 2" is (10 -
        /// 3) - 2 = 5.
        /// </summary>
        public Func<IntroExpressionScope, double> ParseExpression()
        {
            var left = ParseTerm();
            while (true)
            {
                if (Accept('+'))
                {
                    // The old left is copied to a local before left is reassigned; a lambda
                    // capturing left itself would call the new closure and recurse without end.
                    var a = left;
                    var b = ParseTerm();
                    left = s => a(s) + b(s);
                }
                else if (Accept('-'))
                {
                    var a = left;
                    var b = ParseTerm();
                    left = s => a(s) - b(s);
                }
                else
                {
                    return left;
                }
            }
        }

        public void ExpectEnd()
        {
            SkipSpace();
            if (_position < _text.Length)
            {
                throw new FormatException($"unexpected '{_text[_position]}' at {_position + 1}");
            }
        }

        private Func<IntroExpressionScope, double> ParseTerm()
        {
            var left = ParseUnary();
            while (true)
            {
                if (Accept('*'))
                {
                    var a = left;
                    var b = ParseUnary();
                    left = s => a(s) * b(s);
                }
                else if (Accept('/'))
                {
                    var a = left;
                    var b = ParseUnary();
                    // A zero divisor gives 0 instead of infinity, so "t / 0" reads 0; b is
                    // evaluated twice when it isn't zero.
                    left = s => b(s) == 0 ? 0 : a(s) / b(s);
                }
                else if (Accept('%'))
                {
                    var a = left;
                    var b = ParseUnary();
                    // Same zero rule for remainder; on doubles the result keeps the dividend's
                    // sign, so -7 % 3 is -1.
                    left = s => b(s) == 0 ? 0 : a(s) % b(s);
                }
                else
                {
                    return left;
                }
            }
        }

        /// <summary>
        /// Minus recurses into ParseUnary, which also reads the power, so "-2^2" is -(2^2) = -4.
        /// The exponent is read the same way, so "2^-1" is 0.5.
        /// </summary>
        private Func<IntroExpressionScope, double> ParseUnary()
        {
            if (Accept('-'))
            {
                var inner = ParseUnary();
                return s => -inner(s);
            }

            // A single leading plus is allowed and ignored.
            Accept('+');
            var power = ParsePrimary();
            if (Accept('^'))
            {
                // Right-associative: 2^3^2 is 2^9.
                var exponent = ParseUnary();
                return s => Math.Pow(power(s), exponent(s));
            }

            return power;
        }

        private Func<IntroExpressionScope, double> ParsePrimary()
        {
            SkipSpace();
            if (_position >= _text.Length)
            {
                throw new FormatException("ends too early");
            }

            var character = _text[_position];
            if (character == '(')
            {
                _position++;
                // Brackets restart at the lowest level, so any precedence can nest inside them; a
                // missing ')' fails in Expect.
                var inner = ParseExpression();
                Expect(')');
                return inner;
            }

            if (char.IsDigit(character) || character == '.')
            {
                var start = _position;
                // Digits and dots are scanned together, so "1.2.3" is collected whole and then
                // rejected below. The letter e stops the scan, so "1e3" reads 1 and then fails at
                // ExpectEnd with "unexpected 'e' at 2".
                while (_position < _text.Length && (char.IsDigit(_text[_position]) || _text[_position] == '.'))
                {
                    _position++;
                }

                if (!double.TryParse(_text.AsSpan(start, _position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                {
                    throw new FormatException($"'{_text.Substring(start, _position - start)}' is not a number");
                }

                // The parsed number is captured once; the closure returns it without looking at
                // the scope.
                return _ => number;
            }

            if (char.IsLetter(character))
            {
                var start = _position;
                while (_position < _text.Length && char.IsLetterOrDigit(_text[_position]))
                {
                    _position++;
                }

                var name = _text.Substring(start, _position - start);
                // A name followed by '(' is a call, otherwise a variable; Accept skips space
                // first, so "sin (t)" is also a call.
                return Accept('(') ? ParseCall(name) : Variable(name);
            }

            throw new FormatException($"unexpected '{character}' at {_position + 1}");
        }

        /// <summary>
        /// Names are resolved during parsing and matched case-sensitively, so an unknown or
        /// misspelt name fails TryParse rather than evaluation.
        /// </summary>
        private static Func<IntroExpressionScope, double> Variable(string name) => name switch
        {
            "t" => s => s.T,
            "phase" => s => s.Phase,
            "index" => s => s.Index,
            "count" => s => s.Count,
            "pi" => _ => Math.PI,
            "e" => _ => Math.E,
            _ => throw new FormatException($"unknown name '{name}' (use t, phase, index, count, pi)"),
        };

        private Func<IntroExpressionScope, double> ParseCall(string name)
        {
            var arguments = new List<Func<IntroExpressionScope, double>>();
            SkipSpace();
            // Empty brackets are allowed; "random()" then seeds with 0, while any other function
            // fails in Argument for lack of arguments.
            if (!Accept(')'))
            {
                do
                {
                    arguments.Add(ParseExpression());
                } while (Accept(','));

                Expect(')');
            }

            // Surplus arguments are parsed but unused, so sin(t, 5) behaves as sin(t).
            return name switch
            {
                "sin" => Unary(Argument(0), Math.Sin),
                "cos" => Unary(Argument(0), Math.Cos),
                "tan" => Unary(Argument(0), Math.Tan),
                "abs" => Unary(Argument(0), Math.Abs),
                "sqrt" => Unary(Argument(0), value => Math.Sqrt(Math.Max(0, value))),
                "exp" => Unary(Argument(0), Math.Exp),
                "floor" => Unary(Argument(0), Math.Floor),
                "ceil" => Unary(Argument(0), Math.Ceiling),
                "round" => Unary(Argument(0), Math.Round),
                "frac" => Unary(Argument(0), value => value - Math.Floor(value)),
                "sign" => Unary(Argument(0), value => Math.Sign(value)),
                "noise" => Unary(Argument(0), Noise),
                "min" => Binary(Argument(0), Argument(1), Math.Min),
                "max" => Binary(Argument(0), Argument(1), Math.Max),
                "pow" => Binary(Argument(0), Argument(1), Math.Pow),
                "step" => Binary(Argument(0), Argument(1), (edge, value) => value < edge ? 0 : 1),
                "clamp" => Ternary(Argument(0), Argument(1), Argument(2), (value, low, high) => Math.Clamp(value, Math.Min(low, high), Math.Max(low, high))),
                "mix" => Ternary(Argument(0), Argument(1), Argument(2), (a, b, amount) => a + (b - a) * amount),
                "smoothstep" => Ternary(Argument(0), Argument(1), Argument(2), SmoothStep),
                "random" => RandomOf(arguments.Count > 0 ? arguments[0] : _ => 0),
                _ => throw new FormatException($"unknown function '{name}'"),
            };

            // Raises during parsing, not evaluation: "min(1)" gives "min() needs more arguments".
            Func<IntroExpressionScope, double> Argument(int index)
            {
                if (index >= arguments.Count)
                {
                    throw new FormatException($"{name}() needs more arguments");
                }

                return arguments[index];
            }
        }

        private static Func<IntroExpressionScope, double> Unary(Func<IntroExpressionScope, double> a, Func<double, double> f) => s => f(a(s));

        private static Func<IntroExpressionScope, double> Binary(Func<IntroExpressionScope, double> a, Func<IntroExpressionScope, double> b, Func<double, double, double> f) => s => f(a(s), b(s));

        private static Func<IntroExpressionScope, double> Ternary(Func<IntroExpressionScope, double> a, Func<IntroExpressionScope, double> b, Func<IntroExpressionScope, double> c, Func<double, double, double, double> f) => s => f(a(s), b(s), c(s));

        /// <summary>A different value per item at the same moment: <c>random(index)</c>.</summary>
        private static Func<IntroExpressionScope, double> RandomOf(Func<IntroExpressionScope, double> seed) => s => Hash((int)Math.Floor(seed(s) * 7919) + s.Index * 131);

        private static double SmoothStep(double edge0, double edge1, double value)
        {
            // Equal edges make a hard step that is 0 below the edge and 1 at or above it.
            // Otherwise the value is scaled to the range between the edges and clamped to [0, 1].
            // For example, smoothstep(0, 2, 1) gives t = 0.5, and then 0.25 * (3 - 1) = 0.5.
            var t = edge1 == edge0 ? value < edge0 ? 0 : 1 : Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>One-dimensional value noise: the same number every time the moment comes back.</summary>
        private static double Noise(double x)
        {
            // Each integer point gets a hashed value in [-1, 1], and points in between blend the
            // two neighbours with the same cubic ease. At x = 2.5 the blend is 0.5, giving the
            // midpoint of the values at 2 and 3. The result stays within [-1, 1].
            var whole = Math.Floor(x);
            var fraction = x - whole;
            var blend = fraction * fraction * (3 - 2 * fraction);
            var a = Hash((int)whole) * 2 - 1;
            var b = Hash((int)whole + 1) * 2 - 1;
            return a + (b - a) * blend;
        }

        /// <summary>
        /// Integer mixing: the same input always gives the same output, which keeps noise and
        /// random repeatable from frame to frame.
        /// </summary>
        private static double Hash(int value)
        {
            unchecked
            {
                // unchecked lets the multiplications and the cast of a negative int wrap modulo
                // 2^32 instead of throwing.
                uint h = (uint)value * 747796405u + 2891336453u;
                h = ((h >> ((int)(h >> 28) + 4)) ^ h) * 277803737u;
                h = (h >> 22) ^ h;
                // Dividing by 2^32 - 1 maps the full uint range onto [0, 1], both ends included.
                return h / 4294967295.0;
            }
        }

        /// <summary>
        /// Whitespace is skipped before every check, which is what allows spaces around any
        /// operator or bracket; the position moves only on a match.
        /// </summary>
        private bool Accept(char expected)
        {
            SkipSpace();
            if (_position < _text.Length && _text[_position] == expected)
            {
                _position++;
                return true;
            }

            return false;
        }

        private void Expect(char expected)
        {
            if (!Accept(expected))
            {
                // The reported position is 1-based and points at the first non-space character
                // after the last match.
                throw new FormatException($"expected '{expected}' at {_position + 1}");
            }
        }

        private void SkipSpace()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
            {
                _position++;
            }
        }
    }
}
