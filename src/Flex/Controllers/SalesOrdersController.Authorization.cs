using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Data;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageSalesOrders")]
    public partial class SalesOrdersController : Controller
    {
    }
}
