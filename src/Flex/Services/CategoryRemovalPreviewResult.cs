namespace Flex.Services;

/// <summary>
/// Resultado do preview de remoção de categoria
/// </summary>
public class CategoryRemovalPreviewResult
{
  /// <summary>
  /// ID do color template que está sendo removido
  /// </summary>
  public int TemplateBuilderId { get; set; }

  /// <summary>
  /// Descrição da origem da remoção (ex: "Global Color Template", "Option: FabricType = Cotton")
  /// </summary>
  public string SourceDescription { get; set; } = string.Empty;

  /// <summary>
  /// Categorias que serão removidas (são exclusivas desta origem)
  /// </summary>
  public List<CategoryRemovalInfo> CategoriesToRemove { get; set; } = new();

  /// <summary>
  /// Número de itens que serão afetados
  /// </summary>
  public int AffectedItemCount { get; set; }

  /// <summary>
  /// Número de templates que serão afetados
  /// </summary>
  public int AffectedTemplateCount { get; set; }

  /// <summary>
  /// Categorias que serão mantidas (vêm de outras origens)
  /// </summary>
  public List<CategoryRetentionInfo> CategoriesKeptFromOtherSources { get; set; } = new();
}

/// <summary>
/// Informações sobre uma categoria que será removida
/// </summary>
public class CategoryRemovalInfo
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
  /// Número de templates que usam esta categoria
  /// </summary>
  public int AffectedTemplateCount { get; set; }

  /// <summary>
  /// Número de itens que usam esta categoria
  /// </summary>
  public int AffectedItemCount { get; set; }
}

/// <summary>
/// Informações sobre uma categoria que será mantida
/// </summary>
public class CategoryRetentionInfo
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
  /// Outras origens que estão fazendo esta categoria
  /// </summary>
  public List<string> OtherSources { get; set; } = new();
}
