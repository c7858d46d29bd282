/*
 * Parses and evaluates arithmetic formulas that price one tier from numbers and other tiers, and
 * checks that tier formulas do not reference each other in a loop. Validate and Evaluate both
 * drive the private recursive-descent Parser, which computes the value as it reads. Validate
 * passes no tier resolver, so every {n} counts as 1, while Evaluate looks each one up. Errors
 * travel as FormulaException messages and, like decimal overflow errors, are turned into return
 * values. CheckCircular works separately, on the referenced-tier sets that Validate reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Flex.Services
{
    /// <summary>
    /// Parser, evaluator and circular-reference checker for price-tier calculation formulas.
    /// Hand-rolled recursive descent; safe on malformed input.
    /// Grammar: number | {n} | ( expr ) combined with + - * /.
    /// No percent postfix operator ("50%" is rejected). {n} is the 1-based tier reference.
    /// </summary>
    public static class PriceTierFormula
    {
        /// <summary>
        /// Validate rejects longer input before parsing; Evaluate does not check the length.
        /// </summary>
        public const int MaxLength = 300;

        /// <summary>
        /// Private, so it never leaves this class: both public entry points catch it and return its
        /// message.
        /// </summary>
        private class FormulaException : Exception
        {
            public FormulaException(string message) : base(message) { }
        }

        /// <summary>Rounds to cents, midpoints away from zero.</summary>
        public static decimal RoundToCent(decimal value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>Syntax check of a formula: returns null if it is valid, else a human-readable error.
        /// The tiers referenced with {n} are returned in referencedTiers.</summary>
        public static string Validate(string formula, out HashSet<int> referencedTiers)
        {
            // Assigned first so the out set is empty, not null, whenever an error is returned.
            referencedTiers = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(formula))
                return "Enter a calculation.";
            if (formula.Length > MaxLength)
                return $"Calculation is too long (max {MaxLength} characters).";
            try
            {
                var p = new Parser(formula);                 // syntax-only (tierValue == null): {n} → 1, number → its value; no tier-map binding
                p.ParseExpression();
                p.ExpectEnd();
                // Only reached on success. On an error the set stays empty, even if some
                // references were read before the failure.
                referencedTiers = p.ReferencedTiers;
                return null;
            }
            catch (FormulaException ex)
            {
                return ex.Message;
            }
            catch (ArithmeticException)
            {
                // Covers decimal overflow, e.g. "79228162514264337593543950335*2", and int
                // overflow from an over-long tier number such as "{99999999999}". Division by zero
                // never reaches here, because the parser checks the divisor first.
                return "Formula result is too large.";
            }
        }

        /// <summary>Evaluate a formula. tierValue resolves the value of a referenced tier.
        /// Returns null + error string on failure (invalid syntax, missing referenced value, divide by zero, overflow).</summary>
        public static decimal? Evaluate(string formula, Func<int, decimal?> tierValue, out string error)
        {
            try
            {
                // The result keeps full decimal precision; rounding to cents is left to
                // RoundToCent.
                var p = new Parser(formula, tierValue);
                var result = p.ParseExpression();
                p.ExpectEnd();
                error = null;
                return result;
            }
            catch (FormulaException fex)
            {
                error = fex.Message;
                return null;
            }
            catch (ArithmeticException)
            {
                error = "Formula result is too large.";
                return null;
            }
        }

        /// <summary>Circular-reference detection over the tier reference edges.
        /// Input: for each tier, the tiers it references. Returns an error message, or null if there is no cycle.</summary>
        public static string CheckCircular(Dictionary<int, HashSet<int>> calcReferences)
        {
            // visiting holds the tiers on the current path, and done holds tiers already shown to
            // be free of cycles. Each tier is therefore explored at most once across all start
            // points.
            var visiting = new HashSet<int>();
            var done = new HashSet<int>();

            foreach (var start in calcReferences.Keys)
            {
                var offender = Walk(start);
                if (offender != null) return offender;
            }
            return null;

            string Walk(int tier)
            {
                if (done.Contains(tier)) return null;
                // Meeting a tier already on the path means a loop. With {2:{3}, 3:{2}}, Walk(2)
                // puts 2 on the path, Walk(3) puts 3 on it, and reaching 2 again reports Tier 2. A
                // tier that references itself is caught the same way.
                if (!visiting.Add(tier)) return $"Circular reference involving Tier {tier}.";
                if (calcReferences.TryGetValue(tier, out var refs))
                {
                    // References to tiers with no entry of their own are treated as leaves and
                    // never walked.
                    foreach (var next in refs.Where(calcReferences.ContainsKey))
                    {
                        var offender = Walk(next);
                        if (offender != null) return offender;
                    }
                }
                // Only on success is the tier taken off the path and marked done; an error returns
                // straight up the recursion.
                visiting.Remove(tier);
                done.Add(tier);
                return null;
            }
        }

        /// <summary>
        /// Keeps one cursor into the source text, shared by the mutually recursive methods below.
        /// Each method consumes what it recognises and leaves _pos at the next unread character.
        /// </summary>
        private class Parser
        {
            private readonly string _src;
            private readonly Func<int, decimal?> _tierValue;
            private int _pos;

            public HashSet<int> ReferencedTiers { get; } = new HashSet<int>();

            public Parser(string src, Func<int, decimal?> tierValue = null)
            {
                _src = src;
                _tierValue = tierValue;
            }

            private void SkipWhitespace()
            {
                while (_pos < _src.Length && char.IsWhiteSpace(_src[_pos])) _pos++;
            }

            /// <summary>
            /// Advances _pos past whitespace as a side effect, so callers can read _src[_pos] right
            /// after it.
            /// </summary>
            private char? Peek()
            {
                SkipWhitespace();
                return _pos < _src.Length ? _src[_pos] : (char?)null;
            }

            public void ExpectEnd()
            {
                SkipWhitespace();
                // Catches input left over after a complete expression: "2 3" parses 2, then stops
                // here at '3'.
                if (_pos < _src.Length)
                    throw new FormulaException($"Unexpected character '{_src[_pos]}'.");
            }

            /// <summary>
            /// Lowest precedence: sums and differences of terms, folded left to right, so "10-2-3"
            /// is (10-2)-3 = 5.
            /// </summary>
            public decimal ParseExpression()
            {
                var v = ParseTerm();
                while (true)
                {
                    var c = Peek();
                    if (c == '+') { _pos++; v += ParseTerm(); }
                    else if (c == '-') { _pos++; v -= ParseTerm(); }
                    else break;
                }
                return v;
            }

            /// <summary>
            /// Products and quotients bind tighter than + and -, so "1+2*3" is 7.
            /// </summary>
            private decimal ParseTerm()
            {
                var v = ParseFactor();
                while (true)
                {
                    var c = Peek();
                    if (c == '*') { _pos++; v *= ParseFactor(); }
                    else if (c == '/')
                    {
                        _pos++;
                        var d = ParseFactor();
                        // Checked before dividing so a zero divisor gives a readable message. In
                        // validation mode every tier counts as 1, so "{2}/({1}-1)" reports
                        // division by zero as well.
                        if (d == 0m) throw new FormulaException("Division by zero.");
                        v /= d;
                    }
                    else break;
                }
                return v;
            }

            private decimal ParseFactor()
            {
                // A factor is a parenthesised expression, a tier reference or an unsigned number.
                // There is no unary minus, so "-5" falls to the default case and fails on '-'.
                switch (Peek())
                {
                    case null:
                        throw new FormulaException("Calculation ends unexpectedly.");
                    case '(':
                        _pos++;
                        var v = ParseExpression();
                        // Peek skips whitespace before the closing parenthesis, so "( 2 )" is
                        // accepted.
                        if (Peek() != ')') throw new FormulaException("Missing closing ')'.");
                        _pos++;
                        return v;
                    case '{':
                    {
                        _pos++;
                        var digits = new StringBuilder();
                        while (_pos < _src.Length && char.IsDigit(_src[_pos])) digits.Append(_src[_pos++]);
                        // Digits are read without skipping whitespace, so "{ 1}" and "{1 }" are
                        // rejected, as is "{}".
                        if (digits.Length == 0 || _pos >= _src.Length || _src[_pos] != '}')
                            throw new FormulaException("Tier references must look like {1}, {2}, …");
                        _pos++;
                        // A digit run too long for int makes int.Parse throw OverflowException,
                        // which the public methods report as too large.
                        var n = int.Parse(digits.ToString(), CultureInfo.InvariantCulture);
                        if (n < 1) throw new FormulaException("Tier references start at {1} (the base price).");
                        // Recorded before the value lookup, so the set collects references in both
                        // modes.
                        ReferencedTiers.Add(n);
                        if (_tierValue == null) return 1m;        // syntax-only validation mode
                        var val = _tierValue(n);
                        // A null from the resolver means the tier has no value, and this aborts
                        // the whole evaluation.
                        if (val == null) throw new FormulaException($"Tier {n} has no value for this item.");
                        return val.Value;
                    }
                    default:
                    {
                        var c = _src[_pos];
                        if (char.IsDigit(c) || c == '.')
                        {
                            var sb = new StringBuilder();
                            bool dot = false;
                            // Digits and dots are read greedily; a second dot stops with "Invalid
                            // number.", so "1.2.3" fails.
                            while (_pos < _src.Length && (char.IsDigit(_src[_pos]) || _src[_pos] == '.'))
                            {
                                if (_src[_pos] == '.')
                                {
                                    if (dot) throw new FormulaException("Invalid number.");
                                    dot = true;
                                }
                                sb.Append(_src[_pos++]);
                            }
                            // AllowDecimalPoint accepts ".5" and "5.", but a lone "." fails to
                            // parse and is reported as invalid. Values beyond the decimal range
                            // also fail here.
                            if (!decimal.TryParse(sb.ToString(), NumberStyles.AllowDecimalPoint,
                                    CultureInfo.InvariantCulture, out var num))
                                throw new FormulaException($"Invalid number '{sb}'.");
                            return num;
                        }
                        throw new FormulaException(
                            $"Unexpected character '{c}'. Allowed: numbers, + - * / ( ) and {{n}} tier references.");
                    }
                }
            }
        }
    }
}
