using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Manages bulk operations on items
/// </summary>
public partial class ItemBulkActionService : IItemBulkActionService
{
}
