/*
 * Turns CSV text into customer records for one organization. ParseCsv yields unique headers and
 * rows keyed by header. GetAutoMappingSuggestions proposes a header-to-field-code map, and
 * BuildRow applies such a map to one row, normalizing names, addresses, enums, tax exemption and
 * credit limit and collecting warnings on the row. DetectDuplicatesAsync compares built rows with
 * the organization's saved customers by email and name; ProcessImportAsync repeats that check,
 * then creates, updates or skips each row, saving one row at a time through the single injected
 * database context. The static field, alias and state tables are only read, by all of these steps.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.Services.Imports;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Customer import from CSV (Excel / Google Sheets / QuickBooks exports): parses the text, maps
    /// headers to customer fields, normalizes values, finds existing customers a row may repeat, and
    /// writes the rows one by one so a bad row fails alone.
    /// </summary>
    public class CustomerImportService : ICustomerImportService
    {
        /// <summary>Duplicate decisions a caller may give per row.</summary>
        public const string Skip = "skip", Create = "create", Overwrite = "overwrite", AddMissing = "addMissing";

        /// <summary>
        /// The field codes offered for mapping. Each code must equal a key in Aliases to be
        /// auto-mapped, and the code BuildRow reads with Get to reach a customer at all.
        /// </summary>
        private static readonly CustomerImportField[] Fields =
        {
            new() { Code = "name", Label = "Name (Full)", Description = "The customer's full display name." },
            new() { Code = "firstName", Label = "First Name", Description = "Joined with the other name parts into the name." },
            new() { Code = "middleName", Label = "Middle Name", Description = "Joined with the other name parts into the name." },
            new() { Code = "lastName", Label = "Last Name", Description = "Joined with the other name parts into the name." },
            new() { Code = "suffix", Label = "Suffix", Description = "Jr., Sr., III … added after the last name." },
            new() { Code = "companyName", Label = "Company", Description = "Business name." },
            new() { Code = "primaryContact", Label = "Primary Contact", Description = "The person to ask for." },
            new() { Code = "email", Label = "Email", Description = "Used to find existing customers." },
            new() { Code = "phone", Label = "Phone", Description = "Main phone number." },
            new() { Code = "mobilePhone", Label = "Mobile Phone", Description = "Mobile number." },
            new() { Code = "fullAddress", Label = "Full Address", Description = "One column holding \"street, city, state zip\"." },
            new() { Code = "address", Label = "Street Address", Description = "Street line." },
            new() { Code = "address2", Label = "Address Line 2", Description = "Suite, unit, apartment." },
            new() { Code = "city", Label = "City", Description = "City." },
            new() { Code = "state", Label = "State", Description = "State name or 2-letter code." },
            new() { Code = "postalCode", Label = "ZIP/Postal Code", Description = "ZIP or postal code." },
            new() { Code = "country", Label = "Country", Description = "Country (USA when blank)." },
            new() { Code = "customerType", Label = "Customer Type", Description = "End Customer, Installer/Contractor, Distributor or Commercial." },
            new() { Code = "priceTier", Label = "Price Tier", Description = "Standard, Silver, Gold, Platinum or Custom." },
            new() { Code = "paymentTerms", Label = "Payment Terms", Description = "Due on Receipt, Net 15/30/45/60, COD or Prepaid." },
            new() { Code = "taxId", Label = "Tax ID", Description = "Tax or resale number." },
            new() { Code = "isTaxExempt", Label = "Tax Exempt", Description = "Yes/No." },
            new() { Code = "creditLimit", Label = "Credit Limit", Description = "Amount." },
            new() { Code = "notes", Label = "Notes", Description = "Free text." },
        };

        /// <summary>Header aliases per field code, compared lower-case with everything but letters and digits removed.</summary>
        private static readonly Dictionary<string, string[]> Aliases = new()
        {
            ["name"] = new[] { "name", "customer", "customername", "fullname", "displayname", "client", "clientname", "customerfullname" },
            ["firstName"] = new[] { "firstname", "first", "givenname", "fname" },
            ["middleName"] = new[] { "middlename", "middle", "mi", "middleinitial" },
            ["lastName"] = new[] { "lastname", "last", "surname", "familyname", "lname" },
            ["suffix"] = new[] { "suffix" },
            ["companyName"] = new[] { "company", "companyname", "business", "businessname", "organization" },
            ["primaryContact"] = new[] { "primarycontact", "contact", "contactname", "contactperson" },
            ["email"] = new[] { "email", "emailaddress", "mainemail", "email1" },
            ["phone"] = new[] { "phone", "phonenumber", "mainphone", "telephone", "tel", "workphone", "homephone", "phone1" },
            ["mobilePhone"] = new[] { "mobile", "mobilephone", "cell", "cellphone", "mobilenumber" },
            ["fullAddress"] = new[] { "fulladdress", "billingaddress", "mailingaddress", "completeaddress" },
            ["address"] = new[] { "address", "street", "streetaddress", "address1", "addressline1", "billingstreet" },
            ["address2"] = new[] { "address2", "addressline2", "street2", "suite", "unit", "apt" },
            ["city"] = new[] { "city", "town", "billingcity" },
            ["state"] = new[] { "state", "province", "stateprovince", "region", "billingstate" },
            ["postalCode"] = new[] { "zip", "zipcode", "postalcode", "postcode", "billingzip", "billingpostalcode" },
            ["country"] = new[] { "country", "billingcountry" },
            ["customerType"] = new[] { "customertype", "type" },
            ["priceTier"] = new[] { "pricetier", "pricelevel", "tier" },
            ["paymentTerms"] = new[] { "terms", "paymentterms" },
            ["taxId"] = new[] { "taxid", "resalenum", "resalenumber", "taxnumber", "ein" },
            ["isTaxExempt"] = new[] { "taxexempt", "istaxexempt", "exempt" },
            ["creditLimit"] = new[] { "creditlimit" },
            ["notes"] = new[] { "notes", "note", "comments", "memo" },
        };

        /// <summary>
        /// Full state names to postal codes, matched case-insensitively after NormalizeState
        /// collapses inner whitespace, so " New   York" finds "NY".
        /// </summary>
        private static readonly Dictionary<string, string> States = new(StringComparer.OrdinalIgnoreCase)
        {
            ["alabama"] = "AL", ["alaska"] = "AK", ["arizona"] = "AZ", ["arkansas"] = "AR", ["california"] = "CA",
            ["colorado"] = "CO", ["connecticut"] = "CT", ["delaware"] = "DE", ["district of columbia"] = "DC",
            ["florida"] = "FL", ["georgia"] = "GA", ["hawaii"] = "HI", ["idaho"] = "ID", ["illinois"] = "IL",
            ["indiana"] = "IN", ["iowa"] = "IA", ["kansas"] = "KS", ["kentucky"] = "KY", ["louisiana"] = "LA",
            ["maine"] = "ME", ["maryland"] = "MD", ["massachusetts"] = "MA", ["michigan"] = "MI",
            ["minnesota"] = "MN", ["mississippi"] = "MS", ["missouri"] = "MO", ["montana"] = "MT",
            ["nebraska"] = "NE", ["nevada"] = "NV", ["new hampshire"] = "NH", ["new jersey"] = "NJ",
            ["new mexico"] = "NM", ["new york"] = "NY", ["north carolina"] = "NC", ["north dakota"] = "ND",
            ["ohio"] = "OH", ["oklahoma"] = "OK", ["oregon"] = "OR", ["pennsylvania"] = "PA",
            ["rhode island"] = "RI", ["south carolina"] = "SC", ["south dakota"] = "SD", ["tennessee"] = "TN",
            ["texas"] = "TX", ["utah"] = "UT", ["vermont"] = "VT", ["virginia"] = "VA", ["washington"] = "WA",
            ["west virginia"] = "WV", ["wisconsin"] = "WI", ["wyoming"] = "WY", ["puerto rico"] = "PR",
        };

        /// <summary>
        /// Matches a last address part that holds only a state and ZIP, such as "IL 62701" or "New
        /// York 10001-1234". The state group may hold spaces, so it also matches "Springfield IL
        /// 62701"; ParseFullAddress therefore applies it only when there are at least three parts.
        /// </summary>
        private static readonly Regex StateZip = new(@"^(?<state>[A-Za-z][A-Za-z .]*?)\s+(?<zip>\d{5}(?:-\d{4})?)$");
        /// <summary>
        /// Matches "city ST zip" in one part, where the state is exactly two letters and the ZIP is
        /// 5 digits or ZIP+4.
        /// </summary>
        private static readonly Regex CityStateZip = new(@"^(?<city>.+?)\s+(?<state>[A-Za-z]{2})\s+(?<zip>\d{5}(?:-\d{4})?)$");

        /// <summary>
        /// One context serves every row of an import, so a failed row's pending changes stay
        /// tracked until ProcessImportAsync clears them.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<CustomerImportService> _logger;

        public CustomerImportService(ApplicationDbContext context, ILogger<CustomerImportService> logger)
        {
            _context = context;
            _logger = logger;
        }

        public (List<string> headers, List<Dictionary<string, string>> rows) ParseCsv(string csvContent)
        {
            var headers = new List<string>();
            var rows = new List<Dictionary<string, string>>();
            // Records whose cells are all blank are dropped before the header is chosen, so
            // leading blank lines do not become the header.
            var records = ImportFileReader.ParseRecords(csvContent ?? string.Empty)
                .Where(r => !r.All(string.IsNullOrWhiteSpace))
                .ToList();
            if (records.Count == 0)
                return (headers, rows);

            // A repeated header keeps its first column; the later ones get " (2)", " (3)" …
            foreach (var raw in records[0])
            {
                // Headers are trimmed before the uniqueness check, so "Email" and " Email "
                // collide: the second becomes "Email (2)".
                var header = raw.Trim();
                var unique = header;
                // The loop tries 2, 3, … until the name is free among the headers kept so far, so
                // three "Phone" columns give "Phone", "Phone (2)", "Phone (3)".
                for (var n = 2; headers.Contains(unique); n++)
                    unique = $"{header} ({n})";
                headers.Add(unique);
            }

            foreach (var record in records.Skip(1))
            {
                var row = new Dictionary<string, string>();
                // Every row gets every header as a key: cells missing from a short record become
                // empty strings, and cells past the last header are dropped.
                for (var i = 0; i < headers.Count; i++)
                    row[headers[i]] = i < record.Count ? record[i].Trim() : string.Empty;
                rows.Add(row);
            }
            return (headers, rows);
        }

        /// <summary>
        /// Each header is reduced with Key and given the first field whose alias list holds that
        /// key and that no earlier header has claimed. Headers with no match are left out of the
        /// result rather than mapped to "skip".
        /// </summary>
        public Dictionary<string, string> GetAutoMappingSuggestions(List<string> headers)
        {
            var mapping = new Dictionary<string, string>();
            var taken = new HashSet<string>();
            foreach (var header in headers)
            {
                var key = Key(header);
                // Once a field is taken, a later header with the same key goes unmapped: "Email"
                // then "E-mail" both reduce to "email", so only the first is mapped.
                var code = Aliases.FirstOrDefault(a => !taken.Contains(a.Key) && a.Value.Contains(key)).Key;
                if (code == null)
                    continue;
                mapping[header] = code;
                taken.Add(code);
            }
            return mapping;
        }

        /// <summary>
        /// A new list is built on each call; it holds the same field objects as the static array.
        /// </summary>
        public List<CustomerImportField> GetAvailableFields() => Fields.ToList();

        /// <summary>
        /// Blank parts are dropped and the rest trimmed and joined with single spaces, so (" John",
        /// null, "Smith", "Jr.") gives "John Smith Jr."; all blank gives "".
        /// </summary>
        public string AssembleName(string? firstName, string? middleName, string? lastName, string? suffix) =>
            string.Join(" ", new[] { firstName, middleName, lastName, suffix }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim()));

        /// <summary>
        /// Splits on commas and line breaks, then reads the address from the end: street first,
        /// city/state/ZIP from the last one or two parts, and anything between street and city as
        /// Address2. Blank input returns an empty result.
        /// </summary>
        public ParsedAddress ParseFullAddress(string? fullAddress)
        {
            var result = new ParsedAddress();
            // Line breaks count as commas, so a multi-line cell splits the same way as a one-line
            // one.
            var parts = (fullAddress ?? string.Empty)
                .Replace("\r", ",").Replace("\n", ",")
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            // A trailing country is dropped; the row's country column carries it.
            if (parts.Count > 1 && Regex.IsMatch(parts[^1], @"^(USA?|United States( of America)?|U\.S\.A?\.?)$", RegexOptions.IgnoreCase))
                parts.RemoveAt(parts.Count - 1);
            if (parts.Count == 0)
                return result;

            // The first part is always the street, even when it is the only one.
            result.Address = parts[0];
            if (parts.Count == 1)
                return result;

            var last = parts[^1];
            var stateZip = StateZip.Match(last);
            // For "123 Main St, Suite 4, Springfield, IL 62701": the last part matches StateZip,
            // City is "Springfield", State "IL", PostalCode "62701", and the parts between the
            // first and the city give Address2 "Suite 4".
            if (parts.Count >= 3 && stateZip.Success)
            {
                result.City = parts[^2];
                result.State = NormalizeState(stateZip.Groups["state"].Value);
                result.PostalCode = stateZip.Groups["zip"].Value;
                result.Address2 = parts.Count > 3 ? string.Join(", ", parts.Skip(1).Take(parts.Count - 3)) : null;
                return result;
            }

            // For "123 Main St, Springfield IL 62701" there are only two parts, so the city, state
            // and ZIP all come out of the last one.
            var cityStateZip = CityStateZip.Match(last);
            if (cityStateZip.Success)
            {
                result.City = cityStateZip.Groups["city"].Value;
                result.State = NormalizeState(cityStateZip.Groups["state"].Value);
                result.PostalCode = cityStateZip.Groups["zip"].Value;
                result.Address2 = parts.Count > 2 ? string.Join(", ", parts.Skip(1).Take(parts.Count - 2)) : null;
                return result;
            }

            // "street, city, state" without a ZIP, or "street, city".
            if (parts.Count >= 3)
            {
                // "1 Elm St, Dover, Delaware" gives City "Dover" and State "DE"; no postal code is
                // set.
                result.City = parts[^2];
                result.State = NormalizeState(last);
            }
            else
            {
                // With exactly two parts and no ZIP, the second is taken as the city only.
                result.City = last;
            }
            return result;
        }

        /// <summary>
        /// Returns null for blank input, an upper-cased two-letter code, the code for a known full
        /// name, or otherwise the trimmed text unchanged, so an unknown value is kept, not dropped.
        /// </summary>
        public string? NormalizeState(string? state)
        {
            if (string.IsNullOrWhiteSpace(state))
                return null;
            // A trailing dot is removed first, so "Ca." becomes "CA".
            var clean = state.Trim().TrimEnd('.');
            if (clean.Length == 2 && clean.All(char.IsLetter))
                return clean.ToUpperInvariant();
            return States.TryGetValue(Regex.Replace(clean, @"\s+", " "), out var code) ? code : clean;
        }

        /// <summary>
        /// Common synonyms are checked first; anything else falls through to member or display name
        /// matching. Blank input and unknown text both give null.
        /// </summary>
        public CustomerType? ParseCustomerType(string? value)
        {
            var key = Key(value);
            // "Installer/Contractor" reduces to "installercontractor" and maps to Installer.
            return key switch
            {
                "" => null,
                "residential" or "individual" or "homeowner" or "retail" => CustomerType.EndCustomer,
                "contractor" or "installercontractor" => CustomerType.Installer,
                "business" => CustomerType.Commercial,
                _ => ParseEnum<CustomerType>(key)
            };
        }

        /// <summary>
        /// No blank case is needed here because ParseEnum returns null for an empty key.
        /// </summary>
        public PriceTier? ParsePriceTier(string? value) => ParseEnum<PriceTier>(Key(value));

        /// <summary>
        /// "Due upon receipt" reduces to "dueuponreceipt" and maps to DueOnReceipt before enum
        /// names are tried.
        /// </summary>
        public PaymentTerms? ParsePaymentTerms(string? value)
        {
            var key = Key(value);
            return key switch
            {
                "" => null,
                "dueuponreceipt" or "receipt" or "uponreceipt" => PaymentTerms.DueOnReceipt,
                "cashondelivery" => PaymentTerms.COD,
                _ => ParseEnum<PaymentTerms>(key)
            };
        }

        /// <summary>
        /// Builds one import row from a CSV row and a header-to-code map. Values are gathered per
        /// field code first, so the rest of the method reads fields without caring which column
        /// held them. Unparseable enum, tax exempt or credit values leave the field null and add a
        /// warning instead of failing the row.
        /// </summary>
        public CustomerImportRow BuildRow(int rowIndex, Dictionary<string, string> csvRow, Dictionary<string, string> columnMapping)
        {
            var row = new CustomerImportRow { RowIndex = rowIndex };
            var values = new Dictionary<string, string>();
            foreach (var (header, code) in columnMapping)
            {
                // Both an empty code and "skip" mark a column the caller chose not to import.
                if (string.IsNullOrEmpty(code) || code == "skip")
                    continue;
                var value = csvRow.GetValueOrDefault(header)?.Trim();
                // Two columns mapped to one field: the first non-blank value wins.
                if (!string.IsNullOrEmpty(value) && !values.ContainsKey(code))
                    values[code] = value;
            }
            string? Get(string code) => values.GetValueOrDefault(code);

            // A mapped name column wins over the name parts. Blank turns an all-blank assembly
            // into null, so ProcessImportAsync later fails the row for having no name.
            row.Name = Get("name") ?? Blank(AssembleName(Get("firstName"), Get("middleName"), Get("lastName"), Get("suffix")));
            row.CompanyName = Get("companyName");
            row.PrimaryContact = Get("primaryContact");
            row.Email = Get("email");
            row.Phone = Get("phone");
            row.MobilePhone = Get("mobilePhone");
            row.Country = Get("country");
            row.TaxId = Get("taxId");
            row.Notes = Get("notes");

            // When a non-blank full address is mapped, the separate address columns are ignored
            // entirely, even where parsing leaves the city or ZIP empty. Country is never taken
            // from the full address.
            if (Get("fullAddress") is { } full)
            {
                var parsed = ParseFullAddress(full);
                row.Address = parsed.Address;
                row.Address2 = parsed.Address2;
                row.City = parsed.City;
                row.State = parsed.State;
                row.PostalCode = parsed.PostalCode;
            }
            else
            {
                row.Address = Get("address");
                row.Address2 = Get("address2");
                row.City = Get("city");
                row.State = NormalizeState(Get("state"));
                row.PostalCode = Get("postalCode");
            }

            // Warn returns null after recording the warning, so an unknown value leaves the field
            // null and the save step's default or the existing value applies.
            if (Get("customerType") is { } type)
                row.CustomerType = ParseCustomerType(type) ?? Warn<CustomerType>(row, "customer type", type);
            if (Get("priceTier") is { } tier)
                row.PriceTier = ParsePriceTier(tier) ?? Warn<PriceTier>(row, "price tier", tier);
            if (Get("paymentTerms") is { } terms)
                row.PaymentTerms = ParsePaymentTerms(terms) ?? Warn<PaymentTerms>(row, "payment terms", terms);
            if (Get("isTaxExempt") is { } exempt)
            {
                // Compared after Key, so "Yes", "YES" and "y." all read as true; blank is never
                // seen here because Get returns only non-blank values.
                row.IsTaxExempt = Key(exempt) switch
                {
                    "yes" or "y" or "true" or "1" or "exempt" or "x" => true,
                    "no" or "n" or "false" or "0" or "taxable" => false,
                    _ => null
                };
                if (row.IsTaxExempt == null)
                    row.Warnings.Add($"Tax exempt value '{exempt}' was not understood.");
            }
            if (Get("creditLimit") is { } limit)
            {
                // Dollar signs and commas are removed before parsing with the invariant culture,
                // so "$1,250.50" becomes 1250.50.
                if (decimal.TryParse(limit.Replace("$", "").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                    row.CreditLimit = amount;
                else
                    row.Warnings.Add($"Credit limit '{limit}' is not a number.");
            }
            return row;
        }

        /// <summary>
        /// Loads every non-deleted customer of the organization in one query, projected to the
        /// fields shown to the user, and indexes them by trimmed lower-case email and name. Rows
        /// are compared only with saved customers, not with each other. A row appears in the result
        /// only if it has at least one match.
        /// </summary>
        public async Task<List<CustomerDuplicateMatch>> DetectDuplicatesAsync(List<CustomerImportRow> rows, int organizationId)
        {
            var existing = await _context.Customers.AsNoTracking()
                .Where(c => c.OrganizationId == organizationId && !c.IsDeleted)
                .Select(c => new DuplicateCandidate
                {
                    ExistingCustomerId = c.Id,
                    ExistingName = c.Name,
                    ExistingCompanyName = c.CompanyName,
                    ExistingEmail = c.Email,
                    ExistingPhone = c.Phone,
                    ExistingMobilePhone = c.MobilePhone,
                    ExistingAddress = c.Address,
                    ExistingCity = c.City,
                    ExistingState = c.State,
                })
                .ToListAsync();

            // A lookup, not a dictionary, so several saved customers sharing an email are all
            // listed for the row.
            var byEmail = existing.Where(c => !string.IsNullOrWhiteSpace(c.ExistingEmail))
                .ToLookup(c => c.ExistingEmail!.Trim().ToLowerInvariant());
            var byName = existing.Where(c => !string.IsNullOrWhiteSpace(c.ExistingName))
                .ToLookup(c => c.ExistingName.Trim().ToLowerInvariant());

            var duplicates = new List<CustomerDuplicateMatch>();
            foreach (var row in rows)
            {
                var matches = new List<DuplicateCandidate>();
                // Email first (exact), then the same name (strong); a customer is listed once.
                if (!string.IsNullOrWhiteSpace(row.Email))
                    matches.AddRange(byEmail[row.Email.Trim().ToLowerInvariant()]
                        .Select(c => Candidate(c, "exact", "Same email address")));
                // Email matches come first in the list; ProcessImportAsync updates Matches[0], so
                // an email match is preferred over a name match.
                if (!string.IsNullOrWhiteSpace(row.Name))
                    matches.AddRange(byName[row.Name.Trim().ToLowerInvariant()]
                        .Where(c => matches.All(m => m.ExistingCustomerId != c.ExistingCustomerId))
                        .Select(c => Candidate(c, "strong", "Same name")));
                if (matches.Count > 0)
                    duplicates.Add(new CustomerDuplicateMatch { RowIndex = row.RowIndex, ImportRow = row, Matches = matches });
            }
            return duplicates;
        }

        /// <summary>
        /// Runs duplicate detection again at save time, then handles each row in order and counts
        /// it as created, updated, skipped or failed. Each row is saved by its own
        /// SaveChangesAsync, so earlier rows stay saved when a later one fails.
        /// </summary>
        public async Task<CustomerImportResult> ProcessImportAsync(
            List<CustomerImportRow> rows, Dictionary<int, string> duplicateResolutions, int organizationId, string? createdBy)
        {
            var result = new CustomerImportResult { TotalRows = rows.Count };
            // RowIndex must be unique across the rows, since ToDictionary throws on a repeated
            // key.
            var duplicates = (await DetectDuplicatesAsync(rows, organizationId)).ToDictionary(d => d.RowIndex);

            foreach (var row in rows)
            {
                // RowIndex 0 is reported as "Row 1".
                var line = $"Row {row.RowIndex + 1}";
                // A row with no name fails before any duplicate check, so it never counts as
                // skipped.
                if (string.IsNullOrWhiteSpace(row.Name))
                {
                    result.Failed++;
                    result.Errors.Add($"{line}: no customer name.");
                    continue;
                }

                // A duplicate row with no decision is skipped.
                var decision = duplicates.TryGetValue(row.RowIndex, out var duplicate)
                    ? duplicateResolutions.GetValueOrDefault(row.RowIndex, Skip)
                    : Create;
                // Any decision other than the three that write, including "skip" and unknown text,
                // skips the row; a row with no duplicate always uses Create whatever the
                // resolutions say.
                if (decision is not (Create or Overwrite or AddMissing))
                {
                    result.Skipped++;
                    continue;
                }

                try
                {
                    if (decision == Create)
                    {
                        AddCustomer(row, organizationId, createdBy);
                        await _context.SaveChangesAsync();
                        result.Created++;
                    }
                    else
                    {
                        var customerId = duplicate!.Matches[0].ExistingCustomerId;
                        // The addresses are loaded because ApplyToExisting looks for the active
                        // primary address among them. FirstAsync throws InvalidOperationException
                        // if the customer is gone or belongs to another organization, which the
                        // catch below counts as a failed row.
                        var customer = await _context.Customers.Include(c => c.Addresses)
                            .FirstAsync(c => c.Id == customerId && c.OrganizationId == organizationId);
                        ApplyToExisting(customer, row, decision == Overwrite, createdBy);
                        await _context.SaveChangesAsync();
                        result.Updated++;
                    }
                }
                catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
                {
                    _logger.LogWarning(ex, "Customer import row {Row} failed in organization {OrganizationId}", row.RowIndex, organizationId);
                    // Without clearing, the failed row's added or modified entities would stay
                    // tracked and be saved again, or fail again, with the next row's
                    // SaveChangesAsync.
                    _context.ChangeTracker.Clear();
                    result.Failed++;
                    result.Errors.Add($"{line} ({row.Name}): could not be saved.");
                }
            }
            return result;
        }

        private void AddCustomer(CustomerImportRow row, int organizationId, string? createdBy)
        {
            // Each text value is trimmed and cut to its length limit; blank values become null.
            // The name needs no null check because ProcessImportAsync already failed rows without
            // one. Unset type, tier, terms, country and credit limit take the defaults given here.
            var customer = new Customer
            {
                OrganizationId = organizationId,
                Name = Cut(row.Name, 200)!,
                CompanyName = Cut(row.CompanyName, 200),
                PrimaryContact = Cut(row.PrimaryContact, 100),
                Email = Cut(row.Email, 256),
                Phone = Cut(row.Phone, 20),
                MobilePhone = Cut(row.MobilePhone, 20),
                Address = Cut(row.Address, 200),
                Address2 = Cut(row.Address2, 200),
                City = Cut(row.City, 100),
                State = Cut(row.State, 50),
                PostalCode = Cut(row.PostalCode, 20),
                Country = Cut(row.Country, 100) ?? "USA",
                CustomerType = row.CustomerType ?? CustomerType.EndCustomer,
                PriceTier = row.PriceTier ?? PriceTier.Standard,
                PaymentTerms = row.PaymentTerms ?? PaymentTerms.DueOnReceipt,
                TaxId = Cut(row.TaxId, 50),
                IsTaxExempt = row.IsTaxExempt,
                CreditLimit = row.CreditLimit ?? 0,
                Notes = row.Notes,
                IsActive = true,
                CreatedBy = createdBy,
                RowVersion = BitConverter.GetBytes(0),
            };
            // The address book gets the same address, as a customer created on the screen does.
            if (row.HasAddress)
                customer.Addresses.Add(PrimaryAddress(customer, createdBy));
            // Only added to the context; the caller saves it.
            _context.Customers.Add(customer);
        }

        /// <summary>Overwrite takes every value the row has; addMissing fills only the customer's blank fields.</summary>
        private static void ApplyToExisting(Customer customer, CustomerImportRow row, bool overwrite, string? modifiedBy)
        {
            // A blank incoming value always keeps the current one; with addMissing a non-blank
            // current value is also kept. With a current phone of "555-0100" and an incoming
            // "555-0199", overwrite stores "555-0199" and addMissing keeps "555-0100".
            string? Pick(string? current, string? incoming, int max) =>
                string.IsNullOrWhiteSpace(incoming) || (!overwrite && !string.IsNullOrWhiteSpace(current)) ? current : Cut(incoming, max);

            customer.CompanyName = Pick(customer.CompanyName, row.CompanyName, 200);
            customer.PrimaryContact = Pick(customer.PrimaryContact, row.PrimaryContact, 100);
            customer.Email = Pick(customer.Email, row.Email, 256);
            customer.Phone = Pick(customer.Phone, row.Phone, 20);
            customer.MobilePhone = Pick(customer.MobilePhone, row.MobilePhone, 20);
            customer.TaxId = Pick(customer.TaxId, row.TaxId, 50);
            customer.Notes = Pick(customer.Notes, row.Notes, int.MaxValue);
            // The name is never changed here. Enum fields and the credit limit change only on
            // overwrite and only when the row has a value; addMissing changes none of them.
            if (overwrite)
            {
                customer.CustomerType = row.CustomerType ?? customer.CustomerType;
                customer.PriceTier = row.PriceTier ?? customer.PriceTier;
                customer.PaymentTerms = row.PaymentTerms ?? customer.PaymentTerms;
                customer.IsTaxExempt = row.IsTaxExempt ?? customer.IsTaxExempt;
                customer.CreditLimit = row.CreditLimit ?? customer.CreditLimit;
            }
            else
            {
                // With addMissing, tax exemption is filled only when the customer has none
                // recorded.
                customer.IsTaxExempt ??= row.IsTaxExempt;
            }

            // The address moves as one block, through the address book's primary row.
            var hasAddress = !string.IsNullOrWhiteSpace(customer.Address) || !string.IsNullOrWhiteSpace(customer.City)
                || !string.IsNullOrWhiteSpace(customer.PostalCode);
            // The customer counts as having an address when any of street, city or ZIP is set.
            // Overwrite replaces the whole block, so a row without Address2 clears it.
            if (row.HasAddress && (overwrite || !hasAddress))
            {
                // Only an active primary address is reused; otherwise a new address is added and
                // handed to SetPrimary.
                var primary = customer.Addresses.FirstOrDefault(a => a.IsActive && a.IsPrimary);
                if (primary == null)
                {
                    primary = new CustomerAddress { Name = "Primary Address", IsMailingAddress = true, IsActive = true, CreatedBy = modifiedBy, RowVersion = BitConverter.GetBytes(0) };
                    customer.Addresses.Add(primary);
                }
                primary.Address = Cut(row.Address, 200);
                primary.Address2 = Cut(row.Address2, 200);
                primary.City = Cut(row.City, 100);
                primary.State = Cut(row.State, 50);
                primary.PostalCode = Cut(row.PostalCode, 20);
                // Country falls back from the row, to the address's current country, to the
                // customer's country.
                primary.Country = Cut(row.Country, 100) ?? primary.Country ?? customer.Country;
                primary.ModifiedBy = modifiedBy;
                CustomerPrimaryAddress.SetPrimary(customer, customer.Addresses, primary);
            }

            // Set on every update, even when no value changed.
            customer.ModifiedDate = DateTime.UtcNow;
            customer.ModifiedBy = modifiedBy;
        }

        /// <summary>
        /// Built after the customer's fields are set, so the address book gets the same trimmed,
        /// cut values and the "USA" default.
        /// </summary>
        private static CustomerAddress PrimaryAddress(Customer customer, string? createdBy) => new()
        {
            Name = "Primary Address",
            Address = customer.Address,
            Address2 = customer.Address2,
            City = customer.City,
            State = customer.State,
            PostalCode = customer.PostalCode,
            Country = customer.Country,
            IsPrimary = true,
            IsMailingAddress = true,
            IsActive = true,
            CreatedBy = createdBy,
            RowVersion = BitConverter.GetBytes(0),
        };

        /// <summary>
        /// A fresh object per match, so setting the match type and reason does not alter the shared
        /// lookup entries used by other rows.
        /// </summary>
        private static DuplicateCandidate Candidate(DuplicateCandidate c, string type, string reason) => new()
        {
            ExistingCustomerId = c.ExistingCustomerId,
            ExistingName = c.ExistingName,
            ExistingCompanyName = c.ExistingCompanyName,
            ExistingEmail = c.ExistingEmail,
            ExistingPhone = c.ExistingPhone,
            ExistingMobilePhone = c.ExistingMobilePhone,
            ExistingAddress = c.ExistingAddress,
            ExistingCity = c.ExistingCity,
            ExistingState = c.ExistingState,
            MatchType = type,
            MatchReason = reason,
        };

        /// <summary>Enum by member name or display name, letters and digits only, any case.</summary>
        private static T? ParseEnum<T>(string key) where T : struct, Enum
        {
            // An empty key returns null at once, so blank input never matches a member.
            if (key.Length == 0)
                return null;
            foreach (var value in Enum.GetValues<T>())
            {
                // Reads the member's Display attribute by reflection on each call; members without
                // one match by name only.
                var display = typeof(T).GetField(value.ToString())!
                    .GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.DisplayAttribute), false)
                    .OfType<System.ComponentModel.DataAnnotations.DisplayAttribute>().FirstOrDefault()?.Name;
                // Both sides go through Key, so a display name such as "Net 30" is compared as
                // "net30".
                if (Key(value.ToString()) == key || (display != null && Key(display) == key))
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Generic only so it can sit on the right of ?? for any enum; it always returns null after
        /// adding the warning.
        /// </summary>
        private static T? Warn<T>(CustomerImportRow row, string what, string value) where T : struct
        {
            row.Warnings.Add($"Unknown {what} '{value}'; the default is used.");
            return null;
        }

        /// <summary>
        /// Keeps letters and digits and lower-cases them; null gives "". "E-Mail Address" becomes
        /// "emailaddress".
        /// </summary>
        private static string Key(string? value) =>
            new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// Trims, then cuts to at most max characters; blank gives null. Cut("  Acme  ", 3) gives
        /// "Acm".
        /// </summary>
        private static string? Cut(string? value, int max) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim().Length <= max ? value.Trim() : value.Trim()[..max];
    }
}
