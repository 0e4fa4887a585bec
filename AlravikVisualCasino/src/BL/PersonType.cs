namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// The values are implicit, 0 to 3 in declaration order. Append new types at the end.
	/// </summary>
	public enum PersonType
	{
        Suspect,            // person who uses an alias, someone who commutes to a property but is not currently employee, etc.
		Patron,             // patron (registered gamer)
		Employee,           // staff
		External,           // anyone not in the property database, seen at propery, for example "fireman, police
	}
}
