// Stand-in for the CMS host: access levels, the current principal and an in-memory membership provider.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Security;

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Delete = 8,
        Publish = 16,
        Administer = 32,
        FullAccess = 63
    }

    public static class PrincipalInfo
    {
        private static readonly string[] EditorRoles = { "WebEditors", "WebAdmins" };

        /// <summary>
        /// The request's user inside a request, else the thread's; setting it sets both.
        /// </summary>
        public static IPrincipal CurrentPrincipal
        {
            get { return HttpContext.Current != null ? HttpContext.Current.User : Thread.CurrentPrincipal; }
            set
            {
                Thread.CurrentPrincipal = value;
                if (HttpContext.Current != null)
                {
                    HttpContext.Current.User = value;
                }
            }
        }

        public static bool HasEditAccess
        {
            get { return CurrentPrincipal != null && EditorRoles.Any(CurrentPrincipal.IsInRole); }
        }

        public static IPrincipal CreatePrincipal(string userName)
        {
            return new GenericPrincipal(new GenericIdentity(userName), InMemoryMembershipProvider.GetRoles(userName));
        }
    }

    /// <summary>
    /// Users with password, e-mail and roles, kept in memory.
    /// </summary>
    public class InMemoryMembershipProvider : MembershipProvider
    {
        private static readonly Dictionary<string, Tuple<string, string, string[]>> Users = new Dictionary<string, Tuple<string, string, string[]>>(StringComparer.OrdinalIgnoreCase);

        public static void AddUser(string userName, string password, string email, params string[] roles)
        {
            Users[userName] = Tuple.Create(password, email, roles);
        }

        public static string[] GetRoles(string userName)
        {
            Tuple<string, string, string[]> user;
            return Users.TryGetValue(userName ?? string.Empty, out user) ? user.Item3 : new string[0];
        }

        public override bool ValidateUser(string username, string password)
        {
            Tuple<string, string, string[]> user;
            return username != null && Users.TryGetValue(username, out user) && user.Item1 == password;
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            Tuple<string, string, string[]> user;
            if (username == null || !Users.TryGetValue(username, out user))
            {
                return null;
            }
            return new MembershipUser(Name, username, username, user.Item2, null, null, true, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
        }

        public override string ApplicationName { get; set; }
        public override bool EnablePasswordReset => false;
        public override bool EnablePasswordRetrieval => false;
        public override int MaxInvalidPasswordAttempts => 0;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override int MinRequiredPasswordLength => 0;
        public override int PasswordAttemptWindow => 0;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Clear;
        public override string PasswordStrengthRegularExpression => string.Empty;
        public override bool RequiresQuestionAndAnswer => false;
        public override bool RequiresUniqueEmail => false;
        public override bool ChangePassword(string username, string oldPassword, string newPassword) => throw new NotSupportedException();
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) => throw new NotSupportedException();
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
        public override string GetPassword(string username, string answer) => throw new NotSupportedException();
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();
        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
        public override string ResetPassword(string username, string answer) => throw new NotSupportedException();
        public override bool UnlockUser(string userName) => throw new NotSupportedException();
        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
    }
}
