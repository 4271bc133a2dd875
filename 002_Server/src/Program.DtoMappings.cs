using PasswortSafe.Server.Data;
using PasswortSafe.Shared;

internal partial class Program
{
    // Trash entry of a personal vault item; the purge date lies the retention days after deletion.
    internal static TrashItemDto ToTrashItemDto(VaultItem i, int days) =>
        new TrashItemDto(i.Id, (VaultItemType)i.Type, i.Name, i.FolderId, i.DeleteReason ?? "",
            i.DeletedAt!.Value, i.DeletedAt.Value.AddDays(days), null);

    // Item sits in a folder that no longer exists among the active folders.
    internal static bool IsInMissingFolder(VaultItem i, HashSet<string> activeFolderIds) =>
        i.FolderId != null && !activeFolderIds.Contains(i.FolderId);

    // Trash entry of a department item, including the name of the user who deleted it (if known).
    internal static TrashItemDto ToTrashItemDto(DepartmentItem i, int days, Dictionary<Guid, string> names) =>
        new TrashItemDto(i.Id, (VaultItemType)i.Type, i.Name, i.FolderId, i.DeleteReason ?? "",
            i.DeletedAt!.Value, i.DeletedAt.Value.AddDays(days),
            i.DeletedByUserId.HasValue && names.TryGetValue(i.DeletedByUserId.Value, out var deletedBy) ? deletedBy : null);

    /// <summary>
    /// Department counterpart of the personal-item check. An item with no folder is never reported
    /// as missing; only a folder id absent from activeFolderIds counts.
    /// </summary>
    internal static bool IsInMissingFolder(DepartmentItem i, HashSet<string> activeFolderIds) =>
        i.FolderId != null && !activeFolderIds.Contains(i.FolderId);

    // Member row of a department: membership and manager role come from roleByUser.
    internal static DepartmentMemberDto ToDepartmentMemberDto(User u, Dictionary<Guid, bool> roleByUser) =>
        new DepartmentMemberDto(u.Id, u.Email, u.Name, !string.IsNullOrEmpty(u.PublicKey),
            roleByUser.ContainsKey(u.Id), roleByUser.TryGetValue(u.Id, out var role) && role);
}
