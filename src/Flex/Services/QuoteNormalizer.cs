using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Helper class for normalizing quotes in expressions
    /// </summary>
    public static class QuoteNormalizer
    {
        /// <summary>
        /// Normalizes quotes in expressions to ensure consistent format
        /// </summary>
        public static string NormalizeExpression(string expression, ILogger logger)
        {
            if (string.IsNullOrEmpty(expression))
                return expression;

            logger.LogDebug($"Starting quote normalization for: '{expression}'");
            
            // Special handling for paths with Child[" pattern
            if (expression.Contains("Child["))
            {
                // Matches Child["name"] or Child{n}["name"], allowing whitespace inside the
                // brackets; group 1 is the quoted name.
                var childPattern = new Regex(@"Child(?:\{\d+\})?\[[\s]*[""]([^""]+)[""][\s]*\]");
                var matches = childPattern.Matches(expression);
                
                foreach (Match match in matches)
                {
                    string componentName = match.Groups[1].Value;
                    
                    // Specifically handle hyphenated component names
                    if (componentName.Contains("-"))
                    {
                        logger.LogDebug($"Found hyphenated component name: '{componentName}'");
                        
                        string originalMatch = match.Value;
                        // The replacement string equals the original, so this step leaves the
                        // expression unchanged and only logs.
                        string fixedMatch = originalMatch.Replace(
                            "\"" + componentName + "\"", 
                            "\"" + componentName + "\"");
                        
                        logger.LogDebug($"Replacing '{originalMatch}' with '{fixedMatch}'");
                        // Replaces every occurrence of the matched text, not only this match's
                        // position.
                        expression = expression.Replace(originalMatch, fixedMatch);
                    }
                }
            }
            
            // Remove doubled quotes that wrap a value; empty string literals ("") are kept
            if (expression.Contains("\"\""))
            {
                logger.LogDebug($"Found doubled quotes, normalizing");
                // Collapse each run of quotes that touches a word character into a single quote
                expression = Regex.Replace(expression, @"(?<=\w)""{2,}|""{2,}(?=\w)", "\"");
                logger.LogDebug($"After normalizing quotes: '{expression}'");
            }
            
            return expression;
        }
    }
}
