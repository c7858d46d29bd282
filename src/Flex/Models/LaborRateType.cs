/*
 * Kinds of labor rate, each with a fixed numeric value and a Display label.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public enum LaborRateType
    {
        [Display(Name = "Standard Service")]
        Standard = 0,
        [Display(Name = "Emergency Service")]
        Emergency = 1,
        [Display(Name = "Weekend/Holiday")]
        Weekend = 2,
        [Display(Name = "After Hours")]
        AfterHours = 3,
        [Display(Name = "Skill Level Based")]
        SkillLevel = 4,
        [Display(Name = "Custom")]
        Custom = 5,
        /// <summary>
        /// Flat holds the highest value, six, and is labelled Flat Rate.
        /// </summary>
        [Display(Name = "Flat Rate")]
        Flat = 6
    }
}
