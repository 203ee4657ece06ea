/*
 * Replaces innermost parenthesized arithmetic in a string with its numeric value, repeating until
 * no more groups can be reduced. EvaluateParenthesizedExpressionsOrOriginal finds groups with a
 * regex and hands each group's text to TryEvaluateMathExpression, which strips whitespace and runs
 * MathExpressionParser. The result is substituted, or the original text kept on failure. The
 * parser is a single-pass two-stack evaluator over numbers, unary signs, + - * /, << and >>,
 * applying operators by precedence as it reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VantageMCPServer.Utils
{
    /// <summary>
    /// Utility class that evaluates arithmetic expressions enclosed in parentheses.
    /// It finds the innermost parentheses (optionally prefixed with "abs") and replaces them with their value.
    /// E.g. for an input like: "a + (2 * 3) * e / abs(1 - 4)",
    /// "(2 * 3)" is evaluated to "6" and "abs(1 - 4)" to "3",
    /// resulting in "a + 6 * e / 3". Expressions that cannot be evaluated are left unchanged.
    /// </summary>
    internal static class MathExpressionEvaluator
    {
        /// <summary>
        /// Tries to recursively evaluate expressions enclosed in parentheses until the string no longer changes.
        /// </summary>
        internal static string EvaluateParenthesizedExpressionsOrOriginal(string input)
        {
            // Null, empty or whitespace-only input is returned as is.
            if (string.IsNullOrWhiteSpace(input))
            {
                return input;
            }

            // Matches "(...)" with no parentheses inside, optionally preceded by abs; the
            // lookbehind rejects a match right after a word character, so "max(1,2)" or "xabs(1)"
            // is left alone while "abs(1-4)" matches with the abs group set.
            const string catchParenthesisPattern = @"(?<!\w)(?<abs>\babs)?\((?<expr>[^()]*)\)";
            string beforeEval = input;

            while (true)
            {
                bool changed = false;
                // Every innermost group is handled in one pass; e.g. "((1+2)*3)" becomes "(3*3)"
                // on the first pass, "9" on the second, and the third pass changes nothing and
                // returns.
                string proceeded = Regex.Replace(beforeEval, catchParenthesisPattern, match =>
                {
                    string expr = match.Groups["expr"].Value;
                    if (!TryEvaluateMathExpression(expr, out double value))
                    {
                        // A failing group keeps its text and is logged again on each later pass
                        // while other groups still change the string.
                        Logger.Error($"{nameof(MathExpressionEvaluator)}: failed to evaluate expression: ({expr})");
                        return match.Value;
                    }

                    // Only a successful evaluation marks the pass as changed, and each one removes
                    // a pair of parentheses, so the loop ends.
                    changed = true;
                    if (match.Groups["abs"].Success)
                    {
                        value = Math.Abs(value);
                    }

                    // Invariant culture keeps "." as decimal separator so an enclosing group can
                    // parse the result again, e.g. "(2*(0-5))" becomes "(2*-5)" and then "-10".
                    return value.ToString(CultureInfo.InvariantCulture);
                });

                if (!changed)
                {
                    return beforeEval;
                }

                beforeEval = proceeded;
            }
        }

        private static bool TryEvaluateMathExpression(string expression, out double value)
        {
            value = default;
            try
            {
                // Spaces never reach the parser; "1 + 2" becomes "1+2".
                string normalizedExpression = Regex.Replace(expression, @"\s+", string.Empty);
                var parser = new MathExpressionParser(normalizedExpression);
                value = parser.Parse();

                // Division by zero gives Infinity instead of throwing, so it is rejected here and
                // e.g. "(1/0)" stays unchanged.
                if (!double.IsNaN(value) && !double.IsInfinity(value))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Parser errors arrive as FormatException and a missing operand, as in "1+", as
                // the InvalidOperationException of Stack.Pop; all are logged and return false.
                Logger.Error($"{nameof(MathExpressionEvaluator)}: exception while evaluating expression: ({expression}). Exception: {ex}");
                value = default;
            }

            return false;
        }

        /// <summary>
        /// _index is the read position shared by Parse and the token readers and is never reset, so
        /// an instance serves one Parse call.
        /// </summary>
        private sealed class MathExpressionParser
        {
            private readonly string _text;
            private int _index;

            internal MathExpressionParser(string text)
            {
                _text = text;
            }

            private enum TokenType
            {
                None,
                Number,
                Operator,
                LeftParen,
                RightParen
            }

            internal double Parse()
            {
                // values holds operands and partial results, operators holds pending operators and
                // "(" markers, and prevTokenType tells a unary sign from a binary one.
                var values = new Stack<double>();
                var operators = new Stack<string>();
                TokenType prevTokenType = TokenType.None;
                while (_index < _text.Length)
                {
                    char ch = _text[_index];

                    if (char.IsDigit(ch) || ch == '.')
                    {
                        values.Push(ParseNumberToken());
                        prevTokenType = TokenType.Number;
                        continue;
                    }

                    if (ch == '(')
                    {
                        operators.Push("(");
                        _index++;
                        prevTokenType = TokenType.LeftParen;
                        continue;
                    }

                    if (ch == ')')
                    {
                        // Everything down to the matching "(" is applied, then the marker is
                        // removed; a ")" without one throws.
                        while (operators.Count > 0 && operators.Peek() != "(")
                        {
                            ApplyTopOperator(values, operators);
                        }

                        if (operators.Count == 0 || operators.Pop() != "(")
                        {
                            throw new FormatException("Mismatched parenthesis.");
                        }

                        _index++;
                        prevTokenType = TokenType.RightParen;
                        continue;
                    }

                    string op = TryReadOperatorToken();
                    if (op == null)
                    {
                        throw new FormatException("Unsupported token.");
                    }

                    // A + or - is unary at the start, after an operator or after "(".
                    bool isUnaryMinusOrPlus = (op == "-" || op == "+") &&
                                              (prevTokenType == TokenType.None ||
                                               prevTokenType == TokenType.Operator ||
                                               prevTokenType == TokenType.LeftParen);
                    if (isUnaryMinusOrPlus)
                    {
                        // if the unary sign is followed by "(", push 0 and treat it as 0 - expr
                        if (_index < _text.Length && _text[_index] == '(')
                        {
                            values.Push(0);
                        }
                        else
                        {
                            // Otherwise the sign is folded into the following number: "-3" pushes
                            // -3 directly, while "--3" throws because no digit follows the first
                            // sign.
                            values.Push(ParseNumberToken(op == "-"));
                            prevTokenType = TokenType.Number;
                            continue;
                        }
                    }

                    // Stacked operators of higher or equal precedence are applied first, which
                    // makes every binary operator left-associative; e.g. in "8-3-2" the second "-"
                    // first applies 8-3, giving 5-2 = 3.
                    while (operators.Count > 0 && operators.Peek() != "(" && Precedence(operators.Peek()) >= Precedence(op))
                    {
                        ApplyTopOperator(values, operators);
                    }

                    operators.Push(op);
                    prevTokenType = TokenType.Operator;
                }

                // Remaining operators are applied; a leftover "(" means it was never closed.
                while (operators.Count > 0)
                {
                    if (operators.Peek() == "(")
                    {
                        throw new FormatException("Mismatched parenthesis.");
                    }

                    ApplyTopOperator(values, operators);
                }

                // Exactly one value must remain; an empty expression leaves none and throws here.
                if (values.Count != 1)
                {
                    throw new FormatException("Invalid expression.");
                }

                return values.Pop();
            }

            private double ParseNumberToken(bool isNegative = false)
            {
                // Reads a run of digits and dots from _index and leaves _index just after it.
                int start = _index;
                bool hasDigit = false;

                while (_index < _text.Length)
                {
                    char ch = _text[_index];
                    if (char.IsDigit(ch))
                    {
                        hasDigit = true;
                        _index++;
                        continue;
                    }

                    if (ch == '.')
                    {
                        _index++;
                        continue;
                    }

                    break;
                }

                // A lone "." has no digit and throws; extra dots such as "1.2.3" pass this check
                // but fail TryParse below.
                if (!hasDigit)
                {
                    throw new FormatException("Number expected.");
                }

                string numberText = _text.Substring(start, _index - start);
                if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new FormatException("Invalid number.");
                }

                return isNegative ? -value : value;
            }

            private string TryReadOperatorToken()
            {
                // Two-character shifts are checked first; a single "<" or ">" returns null and
                // becomes an "Unsupported token" error.
                if (_index + 1 < _text.Length)
                {
                    string twoChars = _text.Substring(_index, 2);
                    if (twoChars == "<<" || twoChars == ">>")
                    {
                        _index += 2;
                        return twoChars;
                    }
                }

                string oneChar = _text[_index].ToString();
                switch (oneChar)
                {
                    case "+":
                    case "-":
                    case "*":
                    case "/":
                        _index++;
                        return oneChar;
                    default:
                        return null;
                }
            }

            private static int Precedence(string op)
            {
                // Shifts bind loosest, then + and -, then * and /; e.g. "1+2<<3" applies 1+2
                // first, giving 3<<3 = 24.
                switch (op)
                {
                    case "<<":
                    case ">>":
                        return 1;
                    case "+":
                    case "-":
                        return 2;
                    case "*":
                    case "/":
                        return 3;
                    default:
                        return -1;
                }
            }

            private static void ApplyTopOperator(Stack<double> values, Stack<string> operators)
            {
                string op = operators.Pop();
                // Pop order: right operand first, then left operand (same for all binary operators).
                double right = values.Pop();
                // E.g. "8-3" pops 3 then 8 and pushes 5; a missing operand makes Pop throw on the
                // empty stack.
                double left = values.Pop();

                switch (op)
                {
                    case "+":
                        values.Push(left + right);
                        break;
                    case "-":
                        values.Push(left - right);
                        break;
                    case "*":
                        values.Push(left * right);
                        break;
                    case "/":
                        values.Push(left / right);
                        break;
                    case "<<":
                        // Shifts truncate both operands to integers first, e.g. 2.7<<1 becomes
                        // 2<<1 = 4; C# masks a long shift count to its low six bits, so 1<<64
                        // gives 1.
                        values.Push((long)left << (int)right);
                        break;
                    case ">>":
                        values.Push((long)left >> (int)right);
                        break;
                    default:
                        throw new FormatException("Unsupported operator.");
                }
            }
        }
    }
}
