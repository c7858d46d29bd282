using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Helper class for handling child component references with hyphens in names
    /// </summary>
    public static class ChildReferenceHelper
    {
        /// <summary>
        /// Analyzes an expression for child component references with hyphens in their names
        /// and provides diagnostic information
        /// </summary>
        /// <param name="expression">The expression to analyze</param>
        /// <param name="logger">Logger for diagnostic information</param>
        /// <returns>The unchanged expression (no fixing is needed)</returns>
        public static string FixHyphenatedChildReferences(string expression, ILogger logger)
        {
            // Null or empty input is returned as is, and nothing is logged.
            if (string.IsNullOrEmpty(expression))
                return expression;
            
            try
            {
                // This expression will be used to match Child["componentname"] patterns
                var regex = new Regex(@"Child(?:\{\d+\})?\[\s*[""']([^""']*-[^""']*)[""']\s*\]");
                var matches = regex.Matches(expression);
                
                if (matches.Count > 0)
                {
                    logger.LogInformation($"Found {matches.Count} Child references containing hyphens");
                    
                    foreach (Match match in matches)
                    {
                        string componentName = match.Groups[1].Value;
                        logger.LogInformation($"Component with hyphen: '{componentName}'");
                        
                        // Log character codes for debugging
                        string charCodes = string.Join(", ", componentName.Select(c => $"{c} ({(int)c})"));
                        logger.LogDebug($"Character codes for '{componentName}': {charCodes}");
                        
                        // Find where the hyphen is for context
                        int hyphenIndex = componentName.IndexOf('-');
                        if (hyphenIndex >= 0)
                        {
                            // Window starts up to 5 characters before the first hyphen and spans
                            // at most 10 characters, clipped at both ends. For "abcdefgh-ij"
                            // (hyphen at 8) it starts at 3 and takes "defgh-ij"; for "a-b" it
                            // starts at 0 and takes the whole name.
                            string context = componentName.Substring(
                                Math.Max(0, hyphenIndex - 5), 
                                Math.Min(componentName.Length - Math.Max(0, hyphenIndex - 5), 10));
                            
                            logger.LogDebug($"Hyphen context: '{context}', hyphen at position {hyphenIndex}");
                        }
                    }
                }
                
                return expression;
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so callers always get the original
                // expression back.
                logger.LogError(ex, "Error analyzing hyphenated component names");
                return expression;
            }
        }
    }
}
