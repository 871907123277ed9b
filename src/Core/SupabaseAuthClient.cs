namespace Zero.Windows.Core
{
    public sealed class SupabaseAuthClient
    {
        public sealed class AuthUser
        {
            public string Email { get; set; }
        }
    }
}
