namespace Flex.Services
{
    /// <summary>
    /// One parsed row of a customer import file, as the duplicate check and the import take it.
    /// </summary>
    public class CustomerImportRow
    {
    }
}
