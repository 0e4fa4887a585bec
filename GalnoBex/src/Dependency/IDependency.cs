namespace GalnoBex.Dependency
{
    /// <summary>
    /// This interface is used for loading dependencies into the dependency table showing required software for programs.
    /// </summary>
    public interface IDependency
    {
        /// <summary>
        /// Checks if the dependency is installed.
        /// </summary>
        /// <returns>True if the dependency is already installed.</returns>
        bool IsInstalled();

        /// <summary>
        /// Attempts to install the dependency.
        /// </summary>
        /// <returns>True if is installed successfully.</returns>
        bool Install();

        /// <summary>
        /// Essential Dependencies are checked when the program loads and must be installed.
        /// </summary>
        bool IsEssential { get; }
        
        /// <summary>
        /// The name of the dependency.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The description of the dependency.
        /// </summary>
        string Description { get; }
    }
}
