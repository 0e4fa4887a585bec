namespace UserManagement;

public class PermissionRankComparer : IComparer<Permission>
{
    public int Compare(Permission? permission1, Permission? permission2)
    {
        //First sort by the permission kind then
        //sort by rank
        int result = permission1.Kind.CompareTo(permission2.Kind);
        // Permissions of the same kind fall back to rank, which is their creation order.
        if(result == 0)
        {
            result = permission1.Rank.CompareTo(permission2.Rank);
        }
        return result;
    }
}
