using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Evaluates formula strings in four steps: normalize spacing and quotes, tokenize, convert to
    /// postfix with the shunting-yard algorithm, then evaluate on a decimal stack. Every value,
    /// including booleans, is a decimal.
    /// </summary>
    public class ExpressionEngine
    {
        private readonly ICalculationService _calculationService;
        private readonly ILogger<ExpressionEngine> _logger;

        public ExpressionEngine(ICalculationService calculationService)
        {
            _calculationService = calculationService;
            // The logger comes from the calculation service, so this engine cannot be built
            // without one.
            _logger = calculationService.GetLogger<ExpressionEngine>();
        }

        /// <summary>
        /// Extracts a Child[] reference from an expression string starting at the specified position
        /// </summary>
        private string ExtractChildPropertyReference(string expression, ref int position)
        {
            // Format is Child[ComponentName].PropertyName
            position += 5; // Skip "Child" prefix

            // Check for generation specifier {n}
            int generation = 1; // Default is immediate parent
            // The {n} specifier is optional and must be one or more digits. {0}, {} and an
            // unclosed brace are rejected with a FormatException.
            if (position < expression.Length && expression[position] == '{')
            {
                position++; // Skip {
                int genStart = position;

                // Parse the generation number
                while (position < expression.Length && char.IsDigit(expression[position]))
                {
                    position++;
                }

                // Position is checked before indexing, so input that ends inside the braces is
                // reported as invalid instead of overrunning the string.
                if (position == genStart || position >= expression.Length || expression[position] != '}')
                {
                    throw new FormatException($"Invalid generation specifier in Child{{n}} at position {genStart}");
                }

                // Parse the generation number
                if (!int.TryParse(expression.Substring(genStart, position - genStart), out generation) || generation < 1)
                {
                    throw new FormatException($"Invalid generation number in Child{{n}} at position {genStart}. Must be a positive integer.");
                }

                position++; // Skip }
                _logger.LogDebug($"Found Child{{n}} reference with generation: {generation}");
            }

            // Skip whitespace
            while (position < expression.Length && char.IsWhiteSpace(expression[position]))
            {
                position++;
            }

            // Expect opening [
            if (position >= expression.Length || expression[position] != '[')
            {
                throw new FormatException($"Expected '[' in Child[] reference at position {position}");
            }
            position++; // Skip [

            // Skip whitespace before quote
            while (position < expression.Length && char.IsWhiteSpace(expression[position]))
            {
                position++;
            }

            // Check if we have special double quotes (two consecutive quote characters)
            bool usesDoubleQuotes = false;
            // Two adjacent '"' characters mark the doubled-quote form used in stored JSON text.
            // For example, Child[""Frame-A""].Width reads the name Frame-A.
            if (position + 1 < expression.Length &&
                expression[position] == '"' &&
                expression[position + 1] == '"')
            {
                usesDoubleQuotes = true;
                _logger.LogDebug("Detected double quotes in Child component name");
            }

            // Expect opening quote
            if (position >= expression.Length || (expression[position] != '"' && expression[position] != '\''))
            {
                throw new FormatException($"Expected quote in Child[] reference at position {position}");
            }
            // The name ends at the first matching quote character. A name cannot contain its own
            // quote character, because there is no escape.
            char quoteChar = expression[position];
            position++; // Skip opening quote

            // Skip the second quote if using double quotes
            if (usesDoubleQuotes && position < expression.Length && expression[position] == '"')
            {
                position++; // Skip second opening quote
            }

            int componentNameStart = position;

            // Find the closing quote
            while (position < expression.Length && expression[position] != quoteChar)
            {
                position++;
            }

            if (position >= expression.Length)
            {
                throw new FormatException($"Unterminated string in Child[] reference starting at position {componentNameStart}");
            }

            // Extract component name
            string componentName = expression.Substring(componentNameStart, position - componentNameStart);

            // Check if component name contains hyphens or other special characters
            bool containsHyphen = componentName.Contains("-");
            bool containsHash = componentName.Contains("#");
            bool containsParens = componentName.Contains("(") || componentName.Contains(")");

            _logger.LogDebug($"Extracted component name: '{componentName}', " +
                $"contains hyphen: {containsHyphen}, " +
                $"contains hash: {containsHash}, " +
                $"contains parentheses: {containsParens}");

            // Hyphens, '#' and parentheses in component names are allowed inside the quotes. They
            // are logged at debug level only and never change the result.
            if (containsHyphen || containsHash || containsParens)
            {
                _logger.LogDebug($"Found component name with special characters: '{componentName}'");

                if (containsHyphen)
                {
                    int hyphenPos = componentName.IndexOf('-');
                    _logger.LogDebug($"Hyphen at position {hyphenPos} in '{componentName}'");
                }

                if (containsHash)
                {
                    int hashPos = componentName.IndexOf('#');
                    _logger.LogDebug($"Hash/pound symbol at position {hashPos} in '{componentName}'");
                }

                if (containsParens)
                {
                    _logger.LogDebug($"Parentheses found in '{componentName}'");
                }
            }

            position++; // Skip closing quote

            // Skip the second closing quote if using double quotes
            if (usesDoubleQuotes && position < expression.Length && expression[position] == '"')
            {
                position++; // Skip second closing quote
            }

            // Skip whitespace after quote
            while (position < expression.Length && char.IsWhiteSpace(expression[position]))
            {
                position++;
            }

            if (position >= expression.Length || expression[position] != ']')
            {
                throw new FormatException($"Expected ']' in Child[] reference at position {position}");
            }
            position++; // Skip ]

            // Skip whitespace
            while (position < expression.Length && char.IsWhiteSpace(expression[position]))
            {
                position++;
            }

            // Expect dot
            if (position >= expression.Length || expression[position] != '.')
            {
                throw new FormatException($"Expected '.' after Child[] reference at position {position}");
            }
            position++; // Skip .

            // Skip whitespace
            while (position < expression.Length && char.IsWhiteSpace(expression[position]))
            {
                position++;
            }

            // Check if we're using quoted property name (with possible double quotes)
            bool usesDoubleQuotesForProperty = false;
            if (position + 1 < expression.Length &&
                expression[position] == '"' &&
                expression[position + 1] == '"')
            {
                usesDoubleQuotesForProperty = true;
                _logger.LogDebug("Detected double quotes in Child property name");
            }

            // Extract property portion
            if (position < expression.Length && (expression[position] == '"' || expression[position] == '\''))
            {
                // Property name is quoted
                char propQuote = expression[position];
                position++; // Skip opening quote

                // Skip the second quote if using double quotes
                if (usesDoubleQuotesForProperty && position < expression.Length && expression[position] == '"')
                {
                    position++; // Skip second opening quote
                }

                int propNameStart = position;

                // Find closing quote
                while (position < expression.Length && expression[position] != propQuote)
                {
                    position++;
                }

                if (position >= expression.Length)
                {
                    throw new FormatException($"Unterminated property name string starting at position {propNameStart}");
                }

                string propertyName = expression.Substring(propNameStart, position - propNameStart);
                position++; // Skip closing quote

                // Skip the second closing quote if using double quotes
                if (usesDoubleQuotesForProperty && position < expression.Length && expression[position] == '"')
                {
                    position++; // Skip second closing quote
                }

                // Build the complete reference with generation if needed
                string result;
                // Canonical output always uses double quotes around the component name and drops
                // generation 1. For example, Child{1}['A'].W and Child["A"].W produce the same
                // token.
                if (generation > 1)
                {
                    result = $"Child{{{generation}}}[\"{componentName}\"].\"{propertyName}\"";
                }
                else
                {
                    result = $"Child[\"{componentName}\"].\"{propertyName}\"";
                }

                _logger.LogDebug("Extracted Child[] reference with quoted property: " + result);
                return result;
            }
            else
            {
                // Property name isn't quoted, read until non-identifier character
                int propNameStart = position;
                // Unquoted property names may contain letters, digits, '_', '#' and '.'. Anything
                // else, including a hyphen, ends the name.
                while (position < expression.Length &&
                       (char.IsLetterOrDigit(expression[position]) ||
                        expression[position] == '_' ||
                        expression[position] == '#' ||
                        expression[position] == '.'))
                {
                    position++;
                }

                if (position == propNameStart)
                {
                    throw new FormatException($"Expected property name after Child[] reference at position {position}");
                }

                string propertyName = expression.Substring(propNameStart, position - propNameStart);

                // Build the complete reference with generation if needed
                string result;
                if (generation > 1)
                {
                    result = $"Child{{{generation}}}[\"{componentName}\"].{propertyName}";
                }
                else
                {
                    result = $"Child[\"{componentName}\"].{propertyName}";
                }

                _logger.LogDebug("Extracted Child[] reference: " + result);
                return result;
            }
        }

        /// <summary>
        /// Evaluates without normalization, context item or temporary values. Any property
        /// reference therefore throws. The error is logged and then rethrown unchanged.
        /// </summary>
        public async Task<decimal> EvaluateMathExpressionAsync(string expression)
        {
            try
            {
                // Tokenize the expression
                var tokens = Tokenize(expression);

                // Convert to postfix (Reverse Polish Notation) for easier evaluation
                var postfixTokens = ConvertToPostfix(tokens);

                // Evaluate the postfix expression (without context item or temporary values)
                return await EvaluatePostfixAsync(postfixTokens, null, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error evaluating math expression: {Expression}", expression);
                throw;
            }
        }

        /// <summary>
        /// Puts single spaces around + - * / ^ and collapses each whitespace run to one space. For
        /// example, "3*-2" becomes "3 * - 2". Text inside double or single quotes, square brackets
        /// or braces is copied unchanged.
        /// </summary>
        private string NormalizeOperatorSpacing(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return expression;

            // Process the expression char by char, adding spaces around operators when needed
            var result = new System.Text.StringBuilder();
            bool inQuotes = false;
            char quoteChar = '"';
            bool inBrackets = false;

            for (int i = 0; i < expression.Length; i++)
            {
                char current = expression[i];

                // Track string and bracket context to avoid breaking quoted content. A name in
                // single quotes is kept whole like one in double quotes; the other quote character
                // inside it is plain text.
                if ((current == '"' || current == '\'') && (!inQuotes || current == quoteChar))
                {
                    inQuotes = !inQuotes;
                    quoteChar = current;
                    result.Append(current);
                    continue;
                }

                // Brackets do not nest here: the first ']' or '}' ends bracket mode even if another '['
                // came before it.
                if ((current == '[' || current == '{') && !inQuotes)
                {
                    inBrackets = true;
                    result.Append(current);
                    continue;
                }

                if ((current == ']' || current == '}') && !inQuotes)
                {
                    inBrackets = false;
                    result.Append(current);
                    continue;
                }

                // Skip normalization inside string literals or bracketed sections
                if (inQuotes || inBrackets)
                {
                    result.Append(current);
                    continue;
                }

                // Outside quotes and brackets, normalize operators
                if (current == '+' || current == '-' || current == '*' || current == '/' || current == '^')
                {
                    // Add space before operator if needed
                    if (result.Length > 0 && result[result.Length - 1] != ' ')
                    {
                        result.Append(' ');
                    }

                    // Add the operator
                    result.Append(current);

                    // Add space after operator, unless it's already followed by a space or is the last char
                    if (i + 1 < expression.Length && !char.IsWhiteSpace(expression[i + 1]))
                    {
                        result.Append(' ');
                    }
                }
                else if (char.IsWhiteSpace(current))
                {
                    // Normalize whitespace by adding only one space
                    if (result.Length == 0 || result[result.Length - 1] != ' ')
                    {
                        result.Append(' ');
                    }
                }
                else
                {
                    // Add the current character as-is
                    result.Append(current);
                }
            }

            var normalized = result.ToString().Trim();
            _logger.LogDebug($"Normalized operator spacing: '{expression}' → '{normalized}'");
            return normalized;
        }

        /// <summary>
        /// Evaluate a mathematical expression from a string
        /// </summary>
        /// <param name="expression">The expression to evaluate</param>
        /// <param name="contextItem">The item that provides context for property references</param>
        /// <returns>The calculated result as a decimal</returns>
        public async Task<decimal> EvaluateAsync(string expression, Item contextItem, Dictionary<string, string> temporaryValues = null)
        {
            _logger.LogDebug($"Evaluating expression: '{expression}' for item {contextItem?.Id}");

            // Normalize operator spacing first, then quotes
            expression = NormalizeOperatorSpacing(expression);
            expression = NormalizeQuotes(expression);

            // Tokenize the normalized expression
            var tokens = Tokenize(expression);
            // Every token is logged at debug level, so large expressions produce one log entry per
            // token.
            foreach (var token in tokens)
            {
                _logger.LogDebug($"Token: Type={token.Type}, Value='{token.Value}', Position={token.Position}");
            }

            // Convert to postfix (Reverse Polish Notation) for easier evaluation
            var postfixTokens = ConvertToPostfix(tokens);

            // Evaluate the postfix expression with the context item and temporary values
            return await EvaluatePostfixAsync(postfixTokens, contextItem, temporaryValues);
        }

        /// <summary>
        /// Evaluate a mathematical expression with property reference context
        /// </summary>
        /// <param name="expression">The expression to evaluate</param>
        /// <param name="property">The property that provides context for property references</param>
        /// <returns>The calculated result as a decimal</returns>
        public async Task<decimal> EvaluateAsync(string expression, ItemProperty property, Dictionary<string, string> temporaryValues = null)
        {

            // Make sure the property's parent item is available
            if (property.Item == null && property.ItemId.HasValue)
            {
                // Load the parent item if needed
                var item = await _calculationService.GetItemAsync(property.ItemId.Value);
                // Pass temporary values to the item-based evaluator
                return await EvaluateAsync(expression, item, temporaryValues);
            }

            // Use the property's parent item as context
            if (property.Item != null)
            {
                return await EvaluateAsync(expression, property.Item, temporaryValues);
            }

            throw new InvalidOperationException("Cannot evaluate expression without an associated item");
        }

        /// <summary>
        /// Normalizes expression quotes to handle JSON-style doubled quotes
        /// </summary>
        /// <param name="expression">The expression with potentially doubled quotes</param>
        /// <returns>Normalized expression with single quotes</returns>
        private string NormalizeQuotes(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return expression;

            // Log the incoming expression for debugging purposes
            _logger.LogDebug("Normalizing expression with doubled quotes: '" + expression + "'");

            // Check for specific pattern with Child[] reference that has hyphenated component name
            if (expression.Contains("Child[") && expression.Contains("-"))
            {
                _logger.LogDebug("Expression contains Child[] reference with possible hyphens");

                // Use the helper to analyze component name issues
                try
                {
                    ChildReferenceHelper.FixHyphenatedChildReferences(expression, _logger);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Error analyzing hyphenated component names: " + ex.Message);
                }
            }

            // If the expression doesn't contain doubled quotes, return as is
            if (!expression.Contains("\"\""))
                return expression;

            // Handle the specific pattern that's causing problems
            // Find all doubled quotes after Parent or Child
            if (expression.Contains("Parent"))
            {
                // Match "Parent" followed by any generation specifier
                var parentMatches = System.Text.RegularExpressions.Regex.Matches(expression, @"Parent(?:\{\d+\})?");
                foreach (System.Text.RegularExpressions.Match match in parentMatches)
                {
                    int pos = match.Index + match.Length;
                    if (pos < expression.Length && expression[pos] == '.')
                    {
                        pos++;
                        // Skip any extra quotes
                        if (pos < expression.Length && expression[pos] == '"')
                        {
                            int quoteCount = 0;
                            while (pos + quoteCount < expression.Length && expression[pos + quoteCount] == '"')
                            {
                                quoteCount++;
                            }

                            if (quoteCount > 1)
                            {
                                // Find end of string (closing quote pattern)
                                int endPos = expression.IndexOf('"', pos + quoteCount);
                                if (endPos > 0)
                                {
                                    string propertyName = expression.Substring(pos + quoteCount, endPos - (pos + quoteCount));
                                    int closeQuoteCount = 0;
                                    while (endPos + closeQuoteCount < expression.Length && expression[endPos + closeQuoteCount] == '"')
                                    {
                                        closeQuoteCount++;
                                    }

                                    // A Parent reference is rewritten only when both the opening
                                    // and the closing quote runs are at least two characters long.
                                    // string.Replace then rewrites every identical occurrence in
                                    // the expression, not just this match.
                                    if (closeQuoteCount > 1)
                                    {
                                        // Replace the whole pattern with a clean version
                                        string original = expression.Substring(match.Index, match.Length + 1 + quoteCount + propertyName.Length + closeQuoteCount);
                                        string clean = match.Value + ".\"" + propertyName + "\"";
                                        expression = expression.Replace(original, clean);
                                        _logger.LogDebug("Normalized Parent quote: " + original + " -> " + clean);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Similar approach for Child references
            if (expression.Contains("Child["))
            {
                // First, normalize Child[ with doubled quotes inside
                var childMatches = System.Text.RegularExpressions.Regex.Matches(expression, @"Child(?:\{\d+\})?\[.*?\]\.");
                _logger.LogDebug($"Found {childMatches.Count} Child matches in expression");

                foreach (System.Text.RegularExpressions.Match match in childMatches)
                {
                    int pos = match.Index + match.Length;
                    if (pos < expression.Length && expression[pos] == '"')
                    {
                        int quoteCount = 0;
                        while (pos + quoteCount < expression.Length && expression[pos + quoteCount] == '"')
                        {
                            quoteCount++;
                        }

                        if (quoteCount > 1)
                        {
                            // Find end of property name string
                            int endPos = expression.IndexOf('"', pos + quoteCount);
                            if (endPos > 0)
                            {
                                string propertyName = expression.Substring(pos + quoteCount, endPos - (pos + quoteCount));
                                int closeQuoteCount = 0;
                                while (endPos + closeQuoteCount < expression.Length && expression[endPos + closeQuoteCount] == '"')
                                {
                                    closeQuoteCount++;
                                }

                                if (closeQuoteCount > 1)
                                {
                                    // Replace the whole pattern with a clean version
                                    string original = expression.Substring(match.Index, match.Length + quoteCount + propertyName.Length + closeQuoteCount);
                                    string clean = match.Value + "\"" + propertyName + "\"";
                                    expression = expression.Replace(original, clean);
                                    _logger.LogDebug("Normalized Child quote: " + original + " -> " + clean);
                                }
                            }
                        }
                    }
                }
            }

            // Final pass - replace any remaining doubled quotes
            if (expression.Contains("\"\""))
            {
                expression = expression.Replace("\"\"", "\"");
                _logger.LogDebug("Normalized remaining double quotes");
            }

            _logger.LogDebug("Normalized to: '" + expression + "'");
            return expression;
        }

        /// <summary>
        /// Token types in the expression
        /// </summary>
        public enum TokenType
        {
            Number,
            Operator,         // +, -, *, /, ^
            PropertyReference, // {param-guid#PropertyName}
            Function,         // SUM, AVERAGE, MIN, MAX
            OpenParen,        // (
            CloseParen,       // )
            OpenBracket,      // [
            CloseBracket,     // ]
            Comma,            // ,
            Whitespace,
            LogicalOperator,  // AND, OR, XOR, NAND, NOR, XNOR
            ComparisonOperator, // ==, !=, <, >, <=, >=
            Boolean,          // TRUE, FALSE
            ComponentFunction, // Components.SUM({paramId}), Components.AVERAGE({paramId}), etc.
            UnaryOperator,    // NEG
            GlobalVariable    // $name
        }

        /// <summary>
        /// Represents a token in the expression
        /// </summary>
        public class Token
        {
            public TokenType Type { get; set; }
            public string Value { get; set; }
            public int Position { get; set; }
            // Set on a Function by ConvertToPostfix: its call's argument count, where its arguments
            // begin in the postfix output, and IFERROR's first argument, kept out of that output.
            public int ArgCount { get; set; }
            public int ArgStart { get; set; }
            public List<Token> FirstArgument { get; set; }

            public Token(TokenType type, string value, int position)
            {
                Type = type;
                Value = value;
                Position = position;
            }
        }

        /// <summary>
        /// Tokenize the expression string into tokens
        /// </summary>
        public List<Token> Tokenize(string expression)
        {
            var tokens = new List<Token>();
            int position = 0;

            // A string that parses whole as a decimal becomes a single Number token. This skips
            // the character scan, so "-5" is one literal rather than NEG applied to 5.
            // decimal.TryParse uses the current culture here.
            if (decimal.TryParse(expression, out var _)) {
                tokens.Add(new Token(TokenType.Number, expression, 0));
                return tokens;
            }

            while (position < expression.Length)
            {
                char c = expression[position];

                // Handle direct Child[] references
                if (c == 'C' && position + 5 <= expression.Length &&
                    expression.Substring(position, 5) == "Child")
                {
                    // Check if this is a valid Child[] reference
                    bool isChildRef = false;

                    // Check various forms: Child[, Child {, Child{n}[
                    if (position + 5 == expression.Length)
                    {
                        // Just Child by itself - not valid but will be caught by the check in the method
                        isChildRef = true;
                    }
                    else if (char.IsWhiteSpace(expression[position + 5]) ||
                             expression[position + 5] == '[' ||
                             expression[position + 5] == '{')
                    {
                        // Child followed by whitespace, [ or { - valid pattern
                        isChildRef = true;
                    }

                    if (isChildRef)
                    {
                        int tokenStart = position;

                        try
                        {
                            _logger.LogDebug($"Attempting to parse Child reference at position {position}");

                            // Extract the full Child[] reference (including any generation specifier)
                            string childRef = ExtractChildPropertyReference(expression, ref position);
                            tokens.Add(new Token(TokenType.PropertyReference, childRef, tokenStart));
                            continue;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"Error parsing Child reference: {ex.Message}");
                            // If we fail to parse, revert position and try other token types
                            position = tokenStart;
                        }
                    }
                }

                // Check for Parent property reference (with optional generation specifier)
                var parentRegex = new System.Text.RegularExpressions.Regex(@"^Parent(\{\d+\})?\.");
                var parentMatch = parentRegex.Match(expression.Substring(position));

                if (parentMatch.Success)
                {
                    int tokenStart = position;
                    int usedLength = parentMatch.Length;
                    int generation = 1; // Default is 1 (immediate parent)

                    // Extract generation if specified
                    if (parentMatch.Groups[1].Success && int.TryParse(parentMatch.Groups[1].Value.Trim('{', '}'), out int parsedGen) && parsedGen > 0)
                    {
                        generation = parsedGen;
                        _logger.LogDebug($"Found Parent{{n}} reference with generation: {generation}");
                    }

                    position += usedLength;

                    // Check for quoted property name
                    if (position < expression.Length && (expression[position] == '"' || expression[position] == '\''))
                    {
                        // Check for special case of doubled quotes (JSON stored property references)
                        bool usesDoubleQuotes = false;
                        if (position + 1 < expression.Length &&
                            expression[position] == '"' && expression[position + 1] == '"')
                        {
                            usesDoubleQuotes = true;
                            _logger.LogDebug("Detected double quotes in Parent property name");
                        }

                        char quoteChar = expression[position];
                        position++; // Skip opening quote

                        // Skip the second quote if using double quotes
                        if (usesDoubleQuotes && position < expression.Length && expression[position] == '"')
                        {
                            position++; // Skip second opening quote
                        }

                        int propNameStart = position;

                        while (position < expression.Length && expression[position] != quoteChar)
                        {
                            position++;
                        }

                        if (position >= expression.Length)
                        {
                            throw new FormatException($"Unterminated quoted property name starting at position {propNameStart}");
                        }

                        string propName = expression.Substring(propNameStart, position - propNameStart);
                        position++; // Skip closing quote

                        // Skip the second closing quote if using double quotes
                        if (usesDoubleQuotes && position < expression.Length && expression[position] == '"')
                        {
                            position++; // Skip second closing quote
                        }

                        // Build the complete reference with generation if needed
                        string tokenValue;
                        // Generation 1 is written without braces, so Parent.X and Parent{1}.X
                        // produce identical token values. Temporary-value keys must use this
                        // canonical form to match.
                        if (generation > 1)
                        {
                            tokenValue = $"Parent{{{generation}}}.\"{propName}\"";
                        }
                        else
                        {
                            tokenValue = $"Parent.\"{propName}\"";
                        }

                        tokens.Add(new Token(TokenType.PropertyReference, tokenValue, tokenStart));
                    }
                    else
                    {
                        // Property name isn't quoted, read until non-identifier character
                        int propNameStart = position;
                        // Unquoted names stop at the first character that is not a letter, digit,
                        // '_', '.' or '#'. A name with spaces or hyphens must be quoted.
                        while (position < expression.Length &&
                               (char.IsLetterOrDigit(expression[position]) || expression[position] == '_' ||
                                expression[position] == '.' || expression[position] == '#'))
                        {
                            position++;
                        }

                        if (position == propNameStart)
                        {
                            throw new FormatException($"Expected property name after Parent{{{generation}}}. at position {position}");
                        }

                        string propName = expression.Substring(propNameStart, position - propNameStart);

                        // Build the complete reference with generation if needed
                        string tokenValue;
                        if (generation > 1)
                        {
                            tokenValue = $"Parent{{{generation}}}.{propName}";
                        }
                        else
                        {
                            tokenValue = $"Parent.{propName}";
                        }

                        tokens.Add(new Token(TokenType.PropertyReference, tokenValue, tokenStart));
                    }

                    continue;
                }

                // Skip whitespace
                if (char.IsWhiteSpace(c))
                {
                    position++;
                    continue;
                }

                // Numbers (integers and decimals)
                if (char.IsDigit(c) || (c == '.' && position + 1 < expression.Length && char.IsDigit(expression[position + 1])))
                {
                    int start = position;
                    bool hasDecimal = false;

                    while (position < expression.Length &&
                           (char.IsDigit(expression[position]) || (expression[position] == '.' && !hasDecimal)))
                    {
                        if (expression[position] == '.')
                            hasDecimal = true;

                        position++;
                    }

                    string numberText = expression.Substring(start, position - start);
                    tokens.Add(new Token(TokenType.Number, numberText, start));
                    continue;
                }

                // Operators
                if (IsOperator(c))
                {
                    // Handle unary operators like NEG (represented by '-' in some expressions)
                    if (c == '-' && IsUnaryContext(tokens, position))
                    {
                        tokens.Add(new Token(TokenType.UnaryOperator, "NEG", position));
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.Operator, c.ToString(), position));
                    }
                    position++;
                    continue;
                }

                // Comparison operators
                if (c == '=' && position + 1 < expression.Length && expression[position + 1] == '=' ||
                    c == '!' && position + 1 < expression.Length && expression[position + 1] == '=' ||
                    c == '<' && position + 1 < expression.Length && expression[position + 1] == '=' ||
                    c == '>' && position + 1 < expression.Length && expression[position + 1] == '=' ||
                    c == '<' || c == '>')
                {
                    int start = position;
                    string op = c.ToString();

                    // Check for two-character operators
                    if ((c == '=' || c == '!' || c == '<' || c == '>') &&
                        position + 1 < expression.Length && expression[position + 1] == '=')
                    {
                        op = string.Concat(c, expression[position + 1]);
                        position += 2;
                    }
                    else
                    {
                        position++;
                    }

                    tokens.Add(new Token(TokenType.ComparisonOperator, op, start));
                    continue;
                }

                // Parentheses
                if (c == '(')
                {
                    tokens.Add(new Token(TokenType.OpenParen, "(", position));
                    position++;
                    continue;
                }

                if (c == ')')
                {
                    tokens.Add(new Token(TokenType.CloseParen, ")", position));
                    position++;
                    continue;
                }

                // Handle old bracket format (for backward compatibility)
                if (c == '[')
                {
                    tokens.Add(new Token(TokenType.OpenBracket, "[", position));
                    position++;
                    continue;
                }

                if (c == ']')
                {
                    tokens.Add(new Token(TokenType.CloseBracket, "]", position));
                    position++;
                    continue;
                }

                // Comma
                if (c == ',')
                {
                    tokens.Add(new Token(TokenType.Comma, ",", position));
                    position++;
                    continue;
                }

                // Global variables (starting with $)
                if (c == '$')
                {
                    int start = position;
                    position++; // Skip the $

                    // Check that the next character is a letter
                    if (position >= expression.Length || !char.IsLetter(expression[position]))
                    {
                        throw new FormatException($"Expected variable name after '$' at position {start}");
                    }

                    // Read the variable name (letters, numbers, underscore)
                    int nameStart = position;
                    while (position < expression.Length &&
                           (char.IsLetterOrDigit(expression[position]) || expression[position] == '_'))
                    {
                        position++;
                    }

                    string varName = expression.Substring(nameStart, position - nameStart);
                    tokens.Add(new Token(TokenType.GlobalVariable, "$" + varName, start));
                    continue;
                }

                // Functions or boolean values or logical operators or component functions
                if (char.IsLetter(c) || c == '_')
                {
                    int start = position;
                    // Identifiers may contain '.' and '#', so a dotted name such as Width.Inner or
                    // Components.SUM is read as one token.
                    while (position < expression.Length &&
                           (char.IsLetterOrDigit(expression[position]) || expression[position] == '_' || expression[position] == '#' || expression[position] == '.'))
                    {
                        position++;
                    }

                    string identifier = expression.Substring(start, position - start);

                    // Check for logical operators
                    if (identifier.Equals("AND", StringComparison.OrdinalIgnoreCase) ||
                        identifier.Equals("OR", StringComparison.OrdinalIgnoreCase) ||
                        identifier.Equals("XOR", StringComparison.OrdinalIgnoreCase) ||
                        identifier.Equals("NAND", StringComparison.OrdinalIgnoreCase) ||
                        identifier.Equals("NOR", StringComparison.OrdinalIgnoreCase) ||
                        identifier.Equals("XNOR", StringComparison.OrdinalIgnoreCase))
                    {
                        tokens.Add(new Token(TokenType.LogicalOperator, identifier.ToUpper(), start));
                    }
                    // Check for boolean values
                    else if (identifier.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                             identifier.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        tokens.Add(new Token(TokenType.Boolean, identifier.ToUpper(), start));
                    }
                    // Check for Components function
                    else if (identifier.StartsWith("Components.", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole call, Components.SUM({paramId}), is one token, as the evaluator reads it.
                        var close = expression.IndexOf(')', position);
                        if (position < expression.Length && expression[position] == '(' && close > 0)
                            position = close + 1;
                        tokens.Add(new Token(TokenType.ComponentFunction, expression.Substring(start, position - start), start));
                    }
                    else if (position < expression.Length && expression[position] == '(')
                    {
                        tokens.Add(new Token(TokenType.Function, identifier, start));
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.PropertyReference, identifier, start));
                    }

                    continue;
                }

                // Any character outside the recognised set stops tokenizing with a
                // FormatException. Nothing is skipped silently.
                throw new FormatException($"Unexpected character '{c}' at position {position}");
            }

            return tokens;
        }

        /// <summary>
        /// Determines if the current token context indicates a unary operator
        /// </summary>
        private bool IsUnaryContext(List<Token> tokens, int position)
        {
            if (tokens.Count == 0)
                return true;

            var lastToken = tokens[tokens.Count - 1];
            return lastToken.Type == TokenType.OpenParen ||
                   lastToken.Type == TokenType.Operator ||
                   lastToken.Type == TokenType.ComparisonOperator ||
                   lastToken.Type == TokenType.LogicalOperator ||
                   lastToken.Type == TokenType.Comma;
        }

        private bool IsOperator(char c)
        {
            return c == '+' || c == '-' || c == '*' || c == '/' || c == '^';
        }

        /// <summary>
        /// Convert infix expression to postfix (RPN) using the Shunting Yard algorithm
        /// </summary>
        private List<Token> ConvertToPostfix(List<Token> infix)
        {
            var output = new List<Token>();
            var operators = new Stack<Token>();

            foreach (var token in infix)
            {
                switch (token.Type)
                {
                    // Operands go straight to the output. Functions, NEG and open parentheses wait
                    // on the operator stack.
                    case TokenType.Number:
                    case TokenType.PropertyReference:
                    case TokenType.Boolean:
                    case TokenType.ComponentFunction:
                        output.Add(token);
                        break;

                    case TokenType.Function:
                    case TokenType.UnaryOperator:
                        // A call has one argument, or none when its parentheses are empty.
                        if (token.Type == TokenType.Function)
                        {
                            int at = infix.IndexOf(token);
                            token.ArgCount = at + 2 < infix.Count && infix[at + 2].Type == TokenType.CloseParen ? 0 : 1;
                            token.ArgStart = output.Count;
                        }
                        operators.Push(token);
                        break;

                    case TokenType.OpenParen:
                        operators.Push(token);
                        break;

                    case TokenType.CloseParen:
                        while (operators.Count > 0 && operators.Peek().Type != TokenType.OpenParen)
                        {
                            output.Add(operators.Pop());
                        }

                        // A ')' with no matching '(' on the stack is a FormatException. Line 1066
                        // catches the opposite case.
                        if (operators.Count == 0)
                            throw new FormatException("Mismatched parentheses");

                        operators.Pop(); // Discard the open parenthesis

                        // A Function is emitted when its call parenthesis closes. A
                        // ComponentFunction holds its whole call and went to the output as an
                        // operand.
                        if (operators.Count > 0 && operators.Peek().Type == TokenType.Function)
                        {
                            output.Add(operators.Pop());
                        }
                        break;

                    // A comma flushes operators back to the enclosing '(' and adds an argument to
                    // the call that '(' opens.
                    case TokenType.Comma:
                        while (operators.Count > 0 && operators.Peek().Type != TokenType.OpenParen)
                        {
                            output.Add(operators.Pop());
                        }
                        var call = operators.Count > 1 && operators.ElementAt(1).Type == TokenType.Function ? operators.ElementAt(1) : null;
                        // IFERROR's first argument leaves the output, so that it is evaluated
                        // inside the call, where its error can be caught.
                        if (call != null && call.ArgCount++ == 1 && call.Value.Equals("IFERROR", StringComparison.OrdinalIgnoreCase))
                        {
                            call.FirstArgument = output.GetRange(call.ArgStart, output.Count - call.ArgStart);
                            output.RemoveRange(call.ArgStart, call.FirstArgument.Count);
                        }
                        break;

                    case TokenType.Operator:
                    case TokenType.LogicalOperator:
                    case TokenType.ComparisonOperator:
                        // The >= test makes every binary operator left-associative, including ^.
                        // So 2^3^2 evaluates as (2^3)^2 = 64 and 8-3-2 as (8-3)-2 = 3. A pending
                        // NEG (precedence 7) is popped before any binary operator, so -2^2 gives
                        // (-2)^2 = 4.
                        while (operators.Count > 0 &&
                               (operators.Peek().Type == TokenType.Operator ||
                                operators.Peek().Type == TokenType.ComparisonOperator ||
                                operators.Peek().Type == TokenType.LogicalOperator ||
                                operators.Peek().Type == TokenType.UnaryOperator) &&
                               GetPrecedence(operators.Peek()) >= GetPrecedence(token))
                        {
                            output.Add(operators.Pop());
                        }

                        operators.Push(token);
                        break;
                }
            }

            // Pop any remaining operators
            while (operators.Count > 0)
            {
                if (operators.Peek().Type == TokenType.OpenParen)
                    throw new FormatException("Mismatched parentheses");

                output.Add(operators.Pop());
            }

            return output;
        }

        /// <summary>
        /// Gets the precedence of an operator
        /// </summary>
        private int GetPrecedence(Token token)
        {
            switch (token.Type)
            {
                case TokenType.UnaryOperator:
                    return 7;  // Higher than regular operators

                case TokenType.LogicalOperator:
                    // AND binds tighter than OR, XOR, NAND, NOR and XNOR, which all share one
                    // level. So a OR b AND c reads as a OR (b AND c). Values are compared in upper
                    // case, which the tokenizer guarantees.
                    return token.Value == "AND" ? 2 : 1; // AND has higher precedence than OR, XOR, etc.

                case TokenType.ComparisonOperator:
                    // Comparisons sit between logic and arithmetic. 1 + 2 > 2 AND 1 reads as ((1 +
                    // 2) > 2) AND 1, which gives 1.
                    return 3;  // Comparison has precedence below arithmetic operators but above logical

                case TokenType.Operator:
                    switch (token.Value)
                    {
                        case "^": return 6;
                        case "*":
                        case "/": return 5;
                        case "+":
                        case "-": return 4;
                        default: return 0;
                    }

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Evaluate a postfix (RPN) expression
        /// </summary>
        private async Task<decimal> EvaluatePostfixAsync(List<Token> postfix, Item contextItem, Dictionary<string, string> temporaryValues)
        {
            var stack = new Stack<decimal>();

            foreach (var token in postfix)
            {
                switch (token.Type)
                {
                    case TokenType.Number:
                        // The scan reads a dot as the decimal point, so a number is read in the
                        // invariant culture first, without group separators. Only a whole
                        // expression taken as one number (see Tokenize) can need the current
                        // culture, in which callers write a lone value.
                        if (decimal.TryParse(token.Value, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out decimal number) ||
                            decimal.TryParse(token.Value, out number))
                        {
                            stack.Push(number);
                        }
                        else
                        {
                            throw new FormatException($"Invalid number: {token.Value}");
                        }
                        break;

                    case TokenType.Boolean:
                        // Booleans become numbers, TRUE as 1 and FALSE as 0. Logic and comparison
                        // results use the same encoding, and any non-zero value counts as true in
                        // AND, OR, IF and NOT.
                        stack.Push(token.Value == "TRUE" ? 1 : 0);
                        break;

                    case TokenType.PropertyReference:
                        // Handle property reference
                        if (temporaryValues != null && temporaryValues.ContainsKey(token.Value))
                        {
                            // Use the temporary value instead of looking up the property
                            if (decimal.TryParse(temporaryValues[token.Value], out var tempValue))
                            {
                                stack.Push(tempValue);
                            }
                            else
                            {
                                throw new FormatException($"Property '{token.Value}' has non-numeric value: {temporaryValues[token.Value]}");
                            }
                        }
                        else if (contextItem != null)
                        {
                            // Item properties are matched by ordinal, case-sensitive equality of
                            // PropertyName with the whole token text. A missing property and a
                            // non-numeric value raise the same error.
                            var prop = contextItem.Properties?.FirstOrDefault(p => p.PropertyName == token.Value);
                            if (prop != null && decimal.TryParse(prop.PropertyValue, out var propValue))
                            {
                                stack.Push(propValue);
                            }
                            else
                            {
                                throw new FormatException($"Property '{token.Value}' not found or has non-numeric value");
                            }
                        }
                        else
                        {
                            throw new FormatException($"Cannot resolve property '{token.Value}' without context or temporary values");
                        }
                        break;

                    case TokenType.Operator:
                        if (stack.Count < 2)
                            throw new FormatException($"Not enough operands for operator {token.Value} at position {token.Position}");

                        var right = stack.Pop();
                        var left = stack.Pop();

                        switch (token.Value)
                        {
                            case "+": stack.Push(left + right); break;
                            case "-": stack.Push(left - right); break;
                            case "*": stack.Push(left * right); break;
                            case "/":
                                // Division by an exact zero is reported as DivideByZeroException,
                                // not as a FormatException.
                                if (right == 0)
                                    throw new DivideByZeroException("Division by zero");
                                stack.Push(left / right);
                                break;
                            // ^ is computed in double and cast back to decimal. Precision beyond
                            // double is lost, and a NaN, infinite or out-of-range result makes the
                            // decimal conversion throw OverflowException.
                            case "^": stack.Push((decimal)Math.Pow((double)left, (double)right)); break;
                            default: throw new NotSupportedException($"Unsupported operator: {token.Value}");
                        }
                        break;

                    case TokenType.ComparisonOperator:
                        if (stack.Count < 2)
                            throw new FormatException($"Not enough operands for comparison {token.Value} at position {token.Position}");

                        var rightOperand = stack.Pop();
                        var leftOperand = stack.Pop();
                        bool comparisonResult = false;

                        switch (token.Value)
                        {
                            case "==": comparisonResult = (leftOperand == rightOperand); break;
                            case "!=": comparisonResult = (leftOperand != rightOperand); break;
                            case "<": comparisonResult = (leftOperand < rightOperand); break;
                            case ">": comparisonResult = (leftOperand > rightOperand); break;
                            case "<=": comparisonResult = (leftOperand <= rightOperand); break;
                            case ">=": comparisonResult = (leftOperand >= rightOperand); break;
                            default: throw new NotSupportedException($"Unsupported comparison operator: {token.Value}");
                        }

                        stack.Push(comparisonResult ? 1 : 0);
                        break;

                    case TokenType.UnaryOperator:
                        if (stack.Count < 1)
                            throw new FormatException($"Not enough operands for unary operator {token.Value} at position {token.Position}");

                        var operand = stack.Pop();

                        if (token.Value == "NEG")
                        {
                            stack.Push(-operand);
                        }
                        else
                        {
                            throw new NotSupportedException($"Unsupported unary operator: {token.Value}");
                        }
                        break;

                    case TokenType.LogicalOperator:
                        if (stack.Count < 2)
                            throw new FormatException($"Not enough operands for logical operator {token.Value} at position {token.Position}");

                        var rightBool = stack.Pop();
                        var leftBool = stack.Pop();
                        bool logicalResult = false;

                        switch (token.Value)
                        {
                            case "AND": logicalResult = (leftBool != 0 && rightBool != 0); break;
                            case "OR": logicalResult = (leftBool != 0 || rightBool != 0); break;
                            case "XOR": logicalResult = ((leftBool != 0) != (rightBool != 0)); break;
                            case "NAND": logicalResult = !(leftBool != 0 && rightBool != 0); break;
                            case "NOR": logicalResult = !(leftBool != 0 || rightBool != 0); break;
                            case "XNOR": logicalResult = ((leftBool != 0) == (rightBool != 0)); break;
                            default: throw new NotSupportedException($"Unsupported logical operator: {token.Value}");
                        }

                        stack.Push(logicalResult ? 1 : 0);
                        break;

                    case TokenType.Function:
                        await EvaluateFunctionAsync(token, stack, contextItem, temporaryValues);
                        break;

                    case TokenType.ComponentFunction:
                        await EvaluateComponentFunctionAsync(token, stack, contextItem, temporaryValues);
                        break;
                }
            }

            // Exactly one value must remain. An empty expression leaves none and fails here too.
            if (stack.Count != 1)
                throw new FormatException("Invalid expression (too many values left on the stack)");

            return stack.Pop();
        }

        /// <summary>
        /// Gets the expected number of arguments for a function
        /// </summary>
        private int GetExpectedArgCount(string functionName)
        {
            // A return of -1 means the arity is variable and is checked inside the function
            // itself. An unknown name returns 0, so no values are popped before the
            // NotSupportedException in EvaluateFunctionAsync.
            switch (functionName.ToUpper())
            {
                case "ABS":
                case "NOT":         // Unary operator NOT (sometimes treated as a function)
                case "FLOOR":
                case "CEILING":
                case "IFERROR":     // The fallback; the first argument is held by the call
                    return 1;       // One argument

                case "POWER":
                case "LOOKUP":
                    return 2;       // Two arguments

                case "IF":
                    return 3;       // Three arguments (condition, valueIfTrue, valueIfFalse)

                case "ROUND":
                    return -1;      // Either 1 or 2 args

                case "SUM":
                case "MIN":
                case "MAX":
                case "AVERAGE":
                    return -1;      // Zero or more args

                case "SWITCH":
                    return -1;      // Odd number of args (expr, case1, result1, ..., default)

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Evaluates a function
        /// </summary>
        private async Task EvaluateFunctionAsync(Token functionToken, Stack<decimal> stack, Item contextItem, Dictionary<string, string> temporaryValues = null)
        {
            string functionName = functionToken.Value.ToUpper();
            int expectedArgs = GetExpectedArgCount(functionName);
            List<decimal> args = new List<decimal>();

            // Pop arguments based on function type
            if (expectedArgs == -1)
            {  // Variable args (SUM, MIN, MAX, etc.)
                int count = 0;
                // A variable-argument function takes its call's argument count from the stack,
                // newest first. Values stacked before the call are left, so 1 + SUM(2, 3) gives 6.
                while (stack.Count > 0 && count < functionToken.ArgCount)
                {
                    args.Add(stack.Pop());
                    count++;
                }
                args.Reverse(); // Put them in original order
            }
            else
            {  // Fixed number of args
                // Fixed-arity functions take their count from the stack. Arguments are popped
                // newest first and then reversed, so args[0] is the leftmost argument.
                if (stack.Count < expectedArgs)
                    throw new FormatException($"Not enough arguments for function {functionName}");

                for (int i = 0; i < expectedArgs; i++)
                {
                    args.Add(stack.Pop());
                }
                args.Reverse(); // Put them in original order
            }

            switch (functionName)
            {
                // Built-in math functions
                case "ABS":
                    if (args.Count != 1)
                        throw new ArgumentException("ABS function requires exactly 1 argument");
                    stack.Push(Math.Abs(args[0]));
                    break;

                case "FLOOR":
                    if (args.Count != 1)
                        throw new ArgumentException("FLOOR function requires exactly 1 argument");
                    stack.Push(Math.Floor(args[0]));
                    break;

                case "CEILING":
                    if (args.Count != 1)
                        throw new ArgumentException("CEILING function requires exactly 1 argument");
                    stack.Push(Math.Ceiling(args[0]));
                    break;

                case "POWER":
                    if (args.Count != 2)
                        throw new ArgumentException("POWER function requires exactly 2 arguments (base, exponent)");
                    stack.Push((decimal)Math.Pow((double)args[0], (double)args[1]));
                    break;

                // Aggregate functions
                case "SUM":
                    stack.Push(args.Sum());
                    break;

                case "AVERAGE":
                    // AVERAGE, MIN and MAX reject an empty argument list, while SUM of nothing
                    // gives 0.
                    if (args.Count == 0)
                        throw new ArgumentException("AVERAGE function requires at least one argument");
                    stack.Push(args.Average());
                    break;

                case "MIN":
                    if (args.Count == 0)
                        throw new ArgumentException("MIN function requires at least one argument");
                    stack.Push(args.Min());
                    break;

                case "MAX":
                    if (args.Count == 0)
                        throw new ArgumentException("MAX function requires at least one argument");
                    stack.Push(args.Max());
                    break;

                // Rounding functions
                case "ROUND":
                    if (args.Count < 1 || args.Count > 2)
                        throw new ArgumentException("ROUND function requires 1 or 2 arguments");

                    // The place count is truncated toward zero, so 1.9 means 1. Math.Round on a
                    // decimal accepts only 0 to 28 places and otherwise throws
                    // ArgumentOutOfRangeException.
                    int decimals = args.Count > 1 ? (int)args[1] : 0;
                    // Decimal Math.Round uses round-half-to-even by default. ROUND(2.5) gives 2
                    // and ROUND(3.5) gives 4.
                    stack.Push(Math.Round(args[0], decimals));
                    break;

                // Conditional functions
                case "IF":
                    if (args.Count != 3)
                        throw new ArgumentException("IF function requires exactly 3 arguments (condition, trueValue, falseValue)");

                    // Any non-zero condition selects the second argument. Both branches were
                    // already evaluated before IF runs.
                    bool condition = args[0] != 0;
                    stack.Push(condition ? args[1] : args[2]);
                    break;

                case "IFERROR":
                    if (args.Count != 1 || functionToken.FirstArgument == null)
                        throw new ArgumentException("IFERROR function requires exactly 2 arguments (value, fallback)");

                    // Try to evaluate the first argument
                    try
                    {
                        stack.Push(await EvaluatePostfixAsync(functionToken.FirstArgument, contextItem, temporaryValues));
                    }
                    catch
                    {
                        // If there's an error, use the fallback value
                        stack.Push(args[0]);
                    }
                    break;

                case "NOT":
                    // Alternative for the NOT unary operator when used as a function
                    if (args.Count != 1)
                        throw new ArgumentException("NOT function requires exactly 1 argument");

                    // NOT maps 0 to 1 and every other value to 0.
                    stack.Push(args[0] == 0 ? 1 : 0);
                    break;

                case "SWITCH":
                    // SWITCH function: expression, case1, result1, case2, result2, ..., default
                    if (args.Count < 3 || args.Count % 2 == 0)
                        throw new ArgumentException("SWITCH function requires odd number of arguments (expression, case1, result1, ..., default)");

                    decimal switchExpression = args[0];
                    decimal switchResult = args[args.Count - 1]; // Last arg is default

                    // Look for a matching case
                    for (int i = 1; i < args.Count - 1; i += 2)
                    {
                        // Compare with some epsilon for floating point equality
                        if (Math.Abs(switchExpression - args[i]) < 0.0001m)
                        {
                            switchResult = args[i + 1]; // Use the corresponding result
                            break;
                        }
                    }

                    stack.Push(switchResult);
                    break;

                // External reference functions
                case "LOOKUP":
                    // Format: LOOKUP(tableTypeValue, keyValue)
                    // Returns the value from a reference table where the key field matches
                    if (args.Count != 2)
                        throw new ArgumentException("LOOKUP function requires exactly 2 arguments (tableType, key)");

                    // Get the organizationId from the context item
                    if (contextItem?.OrganizationId != null)
                    {
                        decimal tableTypeRaw = args[0];
                        decimal keyRaw = args[1];
                        // Both arguments reach the reference table as decimal text in the current
                        // culture, with trailing zeros kept. For example, 1.50 is sent as "1.50",
                        // not "1.5".
                        string tableType = tableTypeRaw.ToString();
                        string lookupKey = keyRaw.ToString();

                        var valueFromReference = await _calculationService.GetReferenceValueAsync(tableType, lookupKey, contextItem.OrganizationId);
                        stack.Push(valueFromReference);
                    }
                    else
                    {
                        // No organization context, return 0
                        _logger.LogWarning("LOOKUP function called without organization context");
                        stack.Push(0);
                    }
                    break;

                default:
                    throw new NotSupportedException($"Unsupported function: {functionName}");
            }
        }

        /// <summary>
        /// Evaluates a component function reference with a parameter GUID
        /// </summary>
        private async Task EvaluateComponentFunctionAsync(Token functionToken, Stack<decimal> stack, Item contextItem, Dictionary<string, string> temporaryValues = null)
        {
            string functionText = functionToken.Value;

            // Extract the function name and parameter ID
            // Expected format: Components.FUNCTION({paramId})
            var regex = System.Text.RegularExpressions.Regex.Match(functionText, @"Components\.(\w+)\(\{([^}]+)\}\)");
            if (!regex.Success)
            {
                throw new FormatException($"Invalid Components function format: {functionText}");
            }

            string functionName = regex.Groups[1].Value.ToUpper();
            string propertyGuid = regex.Groups[2].Value;

            // Get the property reference value from the temporary values
            string propertyReference = null;
            // The captured id is not a property name. It is looked up in temporaryValues, and the
            // text stored there is the property reference passed on for component resolution.
            if (temporaryValues != null && temporaryValues.ContainsKey(propertyGuid))
            {
                propertyReference = temporaryValues[propertyGuid];
            }

            // A missing id and an empty stored reference are treated alike and fail before the
            // context item is checked.
            if (string.IsNullOrEmpty(propertyReference))
            {
                throw new InvalidOperationException($"Cannot resolve property reference {propertyGuid} for Components.{functionName}");
            }

            if (contextItem == null)
            {
                throw new InvalidOperationException("Cannot use Components functions without a context item");
            }

            decimal result = 0;

            try
            {
                var values = await _calculationService.ResolveComponentValuesAsync(propertyReference, contextItem);

                // Apply the appropriate aggregate function
                switch (functionName)
                {
                    case "SUM":
                        result = values.Sum();
                        break;
                    case "AVERAGE":
                        // With no component values, AVERAGE, MIN and MAX give 0 instead of
                        // throwing. SUM and COUNT give 0 naturally.
                        result = values.Any() ? values.Average() : 0;
                        break;
                    case "MIN":
                        result = values.Any() ? values.Min() : 0;
                        break;
                    case "MAX":
                        result = values.Any() ? values.Max() : 0;
                        break;
                    case "COUNT":
                        result = values.Count();
                        break;
                    default:
                        throw new NotSupportedException($"Unsupported Components function: {functionName}");
                }

                stack.Push(result);
            }
            catch (Exception ex)
            {
                // The error is logged with the function and id, then rethrown unchanged so the
                // caller sees the original exception.
                _logger.LogError(ex, $"Error evaluating Components.{functionName}({{{propertyGuid}}})");
                throw;
            }
        }
    }
}
