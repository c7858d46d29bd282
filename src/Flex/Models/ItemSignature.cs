/*
 * A plain data holder for a named, described signature with string key-value properties.
 */
namespace Flex.Models {
    using System.Collections.Generic;

    public class ItemSignature
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }
}
