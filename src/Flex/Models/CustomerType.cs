using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Defines the type of customer in the organization
    /// </summary>
    public enum CustomerType
    {
        /// <summary>
        /// End Customer - Regular retail customer (default)
        /// </summary>
        [Display(Name = "End Customer")]
        EndCustomer = 0,

        /// <summary>
        /// Installer/Contractor - Professional who installs products
        /// </summary>
        [Display(Name = "Installer/Contractor")]
        Installer = 1,

        /// <summary>
        /// Distributor - Wholesale customer who resells products
        /// </summary>
        [Display(Name = "Distributor")]
        Distributor = 2,

        /// <summary>
        /// Commercial - Commercial/Business customer
        /// </summary>
        [Display(Name = "Commercial")]
        Commercial = 3
    }
}
