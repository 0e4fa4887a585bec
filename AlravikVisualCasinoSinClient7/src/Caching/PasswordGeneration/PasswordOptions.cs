namespace Alravik.VisualCasino.SinClient7.Caching.PasswordGeneration
{
    /// <summary>
    /// Holds the settings GenerateRandomPassword reads: minimum length, minimum distinct
    /// characters, and which character sets must appear.
    /// </summary>
    public class PasswordOptions
    {
        public int RequiredLength { get; set; }
        public int RequiredUniqueChars { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireNonAlphanumeric { get; set; }
        public bool RequireUppercase { get; set; }
    }
}
