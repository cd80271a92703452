/*
 * Supplies the login account for opening a session: an anonymous account built from the configured
 * anonymous username, and a current account built from the configured login username and password.
 * When no login username is set, the anonymous account is used instead. createNewNotifierSession
 * rereads the configuration, tries a session with that account, and on failure retries once with
 * the anonymous account.
 */
using ManagedInterfaces;
using TormeraComponents.TormeraSessions;

namespace PrineVik
{
    public class PrineVikLogin : ITormeraLoginAccountProvider
    {

        ITormeraConfig tormeraConfig = null;

        TormeraLoginAccount anonymousAccount = null;
        ITormeraLoginAccount currentAccount = null;

        public PrineVikLogin(ITormeraConfig tormeraConfig)
        {
            this.tormeraConfig = tormeraConfig;
            // Must run before the next line, because readCurrentUserAccountFromRegistry returns
            // anonymousAccount when no username is configured, and that field is null until this
            // call.
            initAnonymousAccount();
            currentAccount = readCurrentUserAccountFromRegistry();
        }

        public TormeraLoginAccount getAnonymousAccount()
        {
            return anonymousAccount;
        }

        void initAnonymousAccount()
        {
            string username = tormeraConfig.getCommonConfig().getAnonymousLoginUsername();
            // The anonymous account gets a hash derived from its username, where the named account
            // passes the configured password in the same position.
            string hash = TormeraLoginAccount.getHashForUUID(username);
            anonymousAccount = new TormeraLoginAccount(username, hash, true, tormeraConfig.getCommonConfig());
        }

        ITormeraLoginAccount readCurrentUserAccountFromRegistry()
        {

            string username = tormeraConfig.getCommonConfig().getLoginUsername();
            if (string.IsNullOrEmpty(username))
            {
                return anonymousAccount;
            }

            // Sets currentAccount as well as returning it; both callers store the same value
            // again.
            return currentAccount = new TormeraLoginAccount(username, tormeraConfig.getCommonConfig().getLoginPassword(), false, tormeraConfig.getCommonConfig());
        }

        #region ITormeraLoginAccountProvider Members

        ITormeraLoginAccount ITormeraLoginAccountProvider.getCurrentAccount()
        {
            return currentAccount;
        }

        public bool createNewNotifierSession()
        {
            currentAccount = readCurrentUserAccountFromRegistry();
            if (TormeraSession.Instance.createSessionForNewAccount(currentAccount, false))
            {
                return true;
            }
            else
            {
                // Reference comparison: if the failed account was already the anonymous one, a
                // retry would repeat the same attempt, so false is returned. After a fallback,
                // currentAccount stays anonymous until the next call rereads the configuration.
                if (currentAccount != anonymousAccount)
                {
                    currentAccount = anonymousAccount;
                    return TormeraSession.Instance.createSessionForNewAccount(anonymousAccount, false);
                }
                else
                {
                    return false;
                }
            }
        }

        #endregion
    }

}
