/*
 * Describes one permission: a code of at most CodeMaxLength characters, a display name and a
 * description. Each constructor call takes the next value of a static counter as its rank, so
 * ranks follow creation order within the process. Subclasses set kind, which otherwise stays at
 * its default, Common. CompareTo orders by code, while SortByRank orders by kind and then rank.
 */
namespace UserManagement;

public class Permission : IComparable
{
    public enum PermissionKind
    {
        Common,
        Application
    }

    /// <summary>
    /// Shared by all instances and never reset, so ranks keep growing across every Permission
    /// created.
    /// </summary>
    private static          uint   permissionCount;
    public const            int    CodeMaxLength = 50;
    private                 string code;
    private                 string name;
    private                 string description;
    private                 uint   rank;
    protected PermissionKind kind;

    public string Code
    {
        get
        {
            return code;
        }
        set
        {
            // Exactly 50 characters is accepted; 51 or more throws and keeps the old code.
            if (value.Length > CodeMaxLength)
            {
                throw (new ArgumentException("Permission code must be shorter than " + CodeMaxLength + " characters."));
            }
            code = value;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    public string Description
    {
        get
        {
            return description;
        }
        set
        {
            description = value;
        }
    }

    public uint Rank
    {
        get { return rank; }
    }

    public PermissionKind Kind
    {
        get
        {
            return kind;
        }
    }

    public Permission(string code, string name, string description)
    {
        if (code.Length > CodeMaxLength)
        {
            throw (new ArgumentException("Permission code must be shorter than " + CodeMaxLength + " characters.",
                                         code));
        }

        // Post-increment: the first Permission created gets rank 0, the next 1.
        rank = permissionCount++;
        this.code        = code;
        this.name        = name;
        this.description = description;
    }

    public override string ToString()
    {
        return name;
    }

    public int CompareTo(object obj)
    {
        // Compares the other code to this one, which reverses the order: "A" against "B" gives a
        // positive result, so List.Sort puts codes in descending order. obj must be a Permission,
        // or the cast throws.
        return ((Permission) obj).code.CompareTo(code);
    }

    /**
	 * This sorts by Kind (Common/Application) and then rank.
	 */

    public static void SortByRank(List<Permission> permissionList)
    {
        // PermissionRankComparer compares kind first, then rank.
        permissionList.Sort(new PermissionRankComparer());
    }
}
