using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Text.Json;
using Flex.Api;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Api.V1.Jobs;
using Flex.ViewModels.Api.V1.Common;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Flex.Api;

/// <summary>
/// Raised when a pagination cursor is invalid.
/// </summary>
public sealed class InvalidCursorException(string message) : Exception(message);
