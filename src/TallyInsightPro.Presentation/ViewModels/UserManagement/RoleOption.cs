namespace TallyInsightPro.Presentation.ViewModels.UserManagement;

/// <summary>
/// Lightweight immutable projection of a role for role selection.
/// </summary>
public sealed record RoleOption(int RoleId, string Name);
