namespace Flex.Services;

/// <summary>
/// Informações sobre as origens de uma categoria
/// </summary>
public class CategorySourceInfo
{
  /// <summary>
  /// ID da categoria
  /// </summary>
  public int CategoryId { get; set; }

  /// <summary>
  /// Nome da categoria
  /// </summary>
  public string CategoryName { get; set; } = string.Empty;

  /// <summary>
  /// Lista de descrições das origens que geram esta categoria
  /// </summary>
  public List<string> Sources { get; set; } = new();

  /// <summary>
  /// Indica se a categoria vem do Global ColorTemplate
  /// </summary>
  public bool IsFromGlobal { get; set; }

  /// <summary>
  /// Indica se a categoria vem de alguma Option
  /// </summary>
  public bool IsFromOption { get; set; }

  /// <summary>
  /// Indica se a categoria vem da atribuição direta
  /// </summary>
  public bool IsFromDirectAssignment { get; set; }

  /// <summary>
  /// Indica se a categoria é ancestral de uma categoria explícita
  /// </summary>
  public bool IsAncestorCategory { get; set; }
  
  /// <summary>
  /// Nullable with no default, unlike CategoryName, so readers must handle null. Given the "Option:
  /// FabricType = Cotton" description format, this would hold the property part, such as
  /// FabricType.
  /// </summary>
  public string? OptionPropertyName { get; set; }
  /// <summary>
  /// Also nullable with no default. Paired with OptionPropertyName, this would hold the value part,
  /// such as Cotton.
  /// </summary>
  public string? OptionValue { get; set; }
}
