namespace Rosub.Platform;

using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Users;

/// <summary>
/// Adaptor pentru API-ul utilizatorilor din Jellyfin.
///
/// Numele, data crearii si lista de utilizatori sunt proprietati de extensie;
/// politica si configurarea se citesc din DTO-ul utilizatorului, iar
/// actualizarile async sunt expuse si sincron (<c>GetAwaiter().GetResult()</c>).
/// </summary>
public static class JellyfinUserCompat
{
    extension(User user)
    {
        /// <summary>Numele de utilizator — nume unic de login și afișaj.</summary>
        public string? Name => user.Username;

        /// <summary>Data crearii nu e disponibila; se intoarce <c>MinValue</c>.</summary>
        public DateTimeOffset DateCreated => DateTimeOffset.MinValue;
    }

    extension(IUserManager users)
    {
        public IEnumerable<User> Users => users.GetUsers();
    }

    public static UserPolicy GetUserPolicy(this IUserManager users, User user)
        => users.GetUserDto(user).Policy ?? new UserPolicy();

    public static UserConfiguration GetUserConfiguration(this IUserManager users, User user)
        => users.GetUserDto(user).Configuration ?? new UserConfiguration();

    /// <summary>Completeaza furnizorii de autentificare/resetare lipsa din politica curenta, apoi salveaza.</summary>
    public static void UpdateUserPolicy(this IUserManager users, Guid userId, UserPolicy policy)
    {
        if (string.IsNullOrEmpty(policy.AuthenticationProviderId) || string.IsNullOrEmpty(policy.PasswordResetProviderId))
        {
            // Missing (null or empty) providers are filled from the user's current policy; if the
            // user is not found they are set to null.
            var current = users.GetUserById(userId) is { } user ? users.GetUserPolicy(user) : null;
            policy.AuthenticationProviderId = string.IsNullOrEmpty(policy.AuthenticationProviderId)
                ? current?.AuthenticationProviderId : policy.AuthenticationProviderId;
            policy.PasswordResetProviderId = string.IsNullOrEmpty(policy.PasswordResetProviderId)
                ? current?.PasswordResetProviderId : policy.PasswordResetProviderId;
        }

        // Blocks on the async update; callers on a context that needs this thread could deadlock.
        users.UpdatePolicyAsync(userId, policy).GetAwaiter().GetResult();
    }

    public static void UpdateConfiguration(this IUserManager users, User user, UserConfiguration configuration)
        => users.UpdateConfigurationAsync(user.Id, configuration).GetAwaiter().GetResult();

    /// <summary>Creeaza utilizatorul si ii aplica politica (furnizorii lipsa luati din cea implicita). Parola se pune separat, prin <see cref="ChangePassword"/>.</summary>
    public static async Task<User> CreateUser(this IUserManager users, string name, UserPolicy policy)
    {
        var created = await users.CreateUserAsync(name).ConfigureAwait(false);

        // The new user's policy supplies default providers, so a caller policy with null or empty
        // providers still gets valid ones.
        var defaults = users.GetUserPolicy(created);
        policy.AuthenticationProviderId = string.IsNullOrEmpty(policy.AuthenticationProviderId)
            ? defaults.AuthenticationProviderId : policy.AuthenticationProviderId;
        policy.PasswordResetProviderId = string.IsNullOrEmpty(policy.PasswordResetProviderId)
            ? defaults.PasswordResetProviderId : policy.PasswordResetProviderId;
        await users.UpdatePolicyAsync(created.Id, policy).ConfigureAwait(false);

        // The user is reread after the policy update so the returned object reflects it; the
        // created instance is the fallback.
        return users.GetUserById(created.Id) ?? created;
    }

    public static Task ChangePassword(this IUserManager users, User user, string? password)
        => users.ChangePassword(user.Id, password);

    public static Task DeleteUser(this IUserManager users, User user)
        => users.DeleteUserAsync(user.Id);
}
