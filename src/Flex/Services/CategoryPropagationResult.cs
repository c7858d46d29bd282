namespace Flex.Services;

/// <summary>
/// Resultado da propagação de categorias
/// </summary>
public class CategoryPropagationResult
{
  /// <summary>
  /// Indica se a propagação foi bem-sucedida
  /// </summary>
  public bool Success { get; set; } = true;

  /// <summary>
  /// Número de templates atualizados
  /// </summary>
  public int UpdatedTemplateCount { get; set; }

  /// <summary>
  /// Número de itens atualizados
  /// </summary>
  public int UpdatedItemCount { get; set; }

  /// <summary>
  /// Mensagem de erro (se houver)
  /// </summary>
  public string? ErrorMessage { get; set; }

  /// <summary>
  /// Nomes dos templates que foram atualizados
  /// </summary>
  public List<string> UpdatedTemplateNames { get; set; } = new();

  /// <summary>
  /// Nomes dos itens que foram atualizados
  /// </summary>
  public List<string> UpdatedItemNames { get; set; } = new();
}
