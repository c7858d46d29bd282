/*
 * Scans an expression for Child references whose quoted component name contains a hyphen, and logs
 * each name, its character codes and the text around its first hyphen. Every path returns the
 * input unchanged, including empty input and the exception handler, so callers can treat this
 * method as a pass-through with diagnostic logging.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public static class ChildReferenceHelper
    {
        /// <summary>
        /// Logs Child references whose component names contain hyphens and returns the expression unchanged.
        /// </summary>
        public static string FixHyphenatedChildReferences(string expression, ILogger logger)
        {
            if (string.IsNullOrEmpty(expression))
                return expression;

            try
            {
                // Simply detect and log hyphenated references without modifying them
                var regex = new Regex(@"Child(?:\{\d+\})?\[\s*[""']([^""']*-[^""']*)[""']\s*\]");
                // The pattern matches Child, an optional brace group of digits, then brackets
                // around a name in single or double quotes. Group 1 captures the name only when it
                // contains a hyphen, so Child{2}["a-b"] yields a-b.
                var matches = regex.Matches(expression);

                if (matches.Count > 0)
                {
                    logger.LogInformation($"Found {matches.Count} Child references containing hyphens");

                    foreach (Match match in matches)
                    {
                        string hyphenatedComponent = match.Groups[1].Value;
                        logger.LogInformation($"Component with hyphen: '{hyphenatedComponent}'");

                        // Log character codes for debugging
                        string charCodes = string.Join(", ", hyphenatedComponent.Select(c => $"{c} ({(int)c})"));
                        logger.LogDebug($"Character codes for '{hyphenatedComponent}': {charCodes}");

                        // Log context if there's a hyphen
                        int hyphenIndex = hyphenatedComponent.IndexOf('-');
                        if (hyphenIndex >= 0)
                        {
                            // The window starts up to five characters before the hyphen and holds
                            // at most ten characters, clipped at the end of the name. For
                            // "header-main", the hyphen is at 6, so it starts at 1 and yields
                            // "eader-main".
                            string context = hyphenatedComponent.Substring(
                                Math.Max(0, hyphenIndex - 5),
                                Math.Min(hyphenatedComponent.Length - Math.Max(0, hyphenIndex - 5), 10));
                            logger.LogDebug($"Hyphen context: '{context}', hyphen at position {hyphenIndex}");
                        }
                    }
                }

                // Return the original expression unchanged
                return expression;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error analyzing hyphenated component names");
                return expression; // Return original on error
            }
        }
    }
}
