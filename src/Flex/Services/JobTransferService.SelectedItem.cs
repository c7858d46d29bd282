#nullable disable
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace Flex.Services
{
    /// <summary>
    /// Service for resolving transfer items from a job's sub-units.
    /// Handles picking optimal items per location with hierarchy preferences.
    /// </summary>
    public partial class JobTransferService : IJobTransferService
    {
        /// <summary>
        /// One chosen item per pick; template and location may be null, and records compare by
        /// value, so identical picks count equal.
        /// </summary>
        private record SelectedItem(int ItemId, int? TemplateId, int? LocationId);
    }
}
