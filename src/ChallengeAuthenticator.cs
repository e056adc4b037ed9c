/*
 * Runs a challenge-response logon over a DBM command link. The first command names the user and,
 * for each method that serializes, its name and upper-case hex data. The server reply names a
 * method and carries hex data, which that method turns into a proposal that is sent back,
 * repeating while a proposal comes out. A final command then carries the password encrypted by the
 * last selected method. Every command goes through SendCommandAsync, which opens a new bypassed
 * session on the shared context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;

internal sealed class ChallengeAuthenticator
{
    public ChallengeAuthenticator(object context, IAsyncCommandWithContextHandler<DbmCommand> communicationLink, IEnumerable<AuthenticationMethod> authenticator)
    {
        connctx = context;
        commlink = communicationLink;
        authenticators = authenticator;
    }

    private readonly object connctx;
    private readonly IAsyncCommandWithContextHandler<DbmCommand> commlink;
    /// <summary>
    /// Kept as given; AuthenticateAsync copies it into a list before removing methods, so this
    /// sequence itself is not altered.
    /// </summary>
    private readonly IEnumerable<AuthenticationMethod> authenticators;

    /// <summary>
    /// Builds the final command: a resource text, the method name, another resource text, then the
    /// upper-case hex of the method's encryption of the password.
    /// </summary>
    private static string FormatIdentifier(string password, AuthenticationMethod authenticator)
    {
        // The hash is computed with the Unicode flag set whenever the password contains a
        // replacement character.
        var isUnicode = !AuthenticationHandlerBase.HasNoReplacementCharacter(password);
        return $"{Resources.GetString(-1216002315)}{authenticator.Name}{Resources.GetString(-1216002336)}{HexFormatter.ToHex(authenticator.Encrypt(password, isUnicode)).ToUpperInvariant()}";
    }

    public async Task AuthenticateAsync(string user, string password)
    {
        var sb = new StringBuilder();
        // Works on a copy so methods whose serialization fails are dropped for this call only.
        var authenticators = new List<AuthenticationMethod>(this.authenticators);
        bool skip;
        do
        {
            // Each pass rebuilds the whole command; after a failure the builder is replaced and
            // the loop restarts with the remaining methods.
            sb.Append($"{Resources.GetString(-1216002479)}{user}{Resources.GetString(-1216002488)}");

            skip = false;
            foreach (var authenticator in authenticators)
            {
                try
                {
                    sb.Append(' ');
                    sb.Append(authenticator.Name);
                    sb.Append(' ');
                    sb.Append(HexFormatter.ToHex(authenticator.Serialize()).ToUpperInvariant());
                    sb.Append(' ');
                }
                catch (AuthenticationException)
                {
                    // Removal is followed at once by break, so the foreach never continues over
                    // the changed list. With three methods where the second fails, the next pass
                    // lists only the first and third.
                    authenticators.Remove(authenticator);
                    sb = new StringBuilder();
                    skip = true;

                    if (authenticators.Count == 0)
                    {
                        throw new AuthenticationException(Resources.GetString(-1216002439));
                    }
                    break;
                }
            }

        } while (skip);

        AuthenticationMethod selected;
        byte[] proposal;
        do
        {
            var authReply = await SendCommandAsync(sb.ToString()).ConfigureAwait(false);
            // The method name ends at the first space, or at the first newline if there is no
            // space; a reply with neither is rejected.
            var authMethodIndex = authReply.IndexOf(' ');
            if (authMethodIndex == -1)
            {
                authMethodIndex = authReply.IndexOf('\n');
                if (authMethodIndex == -1)
                {
                    throw new AuthenticationException(Resources.GetString(-1216002439));
                }
            }
            var authMethodIdentifier = authReply.Substring(0, authMethodIndex);

            // Skips every space and newline between the method name and its data.
            for (; authReply[authMethodIndex] == ' ' || authReply[authMethodIndex] == '\n'; authMethodIndex++) ;

            // At least eight characters must remain after the separators, or the error message
            // includes the full reply.
            if (authReply.Length - authMethodIndex < 8)
            {
                throw new AuthenticationException(string.Format(Resources.GetString(-1216002557), authReply));
            }

            authReply = authReply.Substring(authMethodIndex).Trim();
            selected = authenticators.FirstOrDefault(a => a.Name == authMethodIdentifier);
            // The reply data is preceded by 0x00, 0x01 and its length in the third byte. For
            // example, 20 data bytes give 00 01 14 followed by them. The cast keeps only the low
            // eight bits of the length.
            var authMessage = new byte[] { 0x00, 0x01, 0x00 };
            var authReplyData = HexFormatter.FromHex(authReply);
            authMessage[2] = (byte) authReplyData.Length;

            var lengthPrefixedReply = new byte[authMessage.Length + authReplyData.Length];
            System.Buffer.BlockCopy(authMessage, 0, lengthPrefixedReply, 0, authMessage.Length);
            System.Buffer.BlockCopy(authReplyData, 0, lengthPrefixedReply, authMessage.Length, authReplyData.Length);

            var reader = new LengthPrefixedBuffer(new BufferBase(lengthPrefixedReply));
            // Moves the reader onto the first item before the selected method deserializes it.
            reader.MoveNextItem();
            // An unknown method name leaves selected null, so proposal is null and the loop ends.
            proposal = selected?.Deserialize(reader);

            if (proposal != null)
            {
                sb = new StringBuilder();
                // The follow-up command uses a different resource text after the user, then the
                // method name and the upper-case hex proposal.
                sb.Append($"{Resources.GetString(-1216002479)}{user}{Resources.GetString(-1216002363)}");
                sb.Append(authMethodIdentifier);
                sb.Append(' ');
                sb.Append(HexFormatter.ToHex(proposal).ToUpperInvariant());
            }
        } while (proposal != null);

        // Uses the method selected in the last round of the loop above.
        await SendCommandAsync(FormatIdentifier(password, selected)).ConfigureAwait(false);
    }

    private async Task<string> SendCommandAsync(string commandText)
    {
        // Each command gets its own session on the same context, marked bypassed; after the link
        // handles the command, its Result is read back as a string.
        var session = new CommandSession(connctx);
        session.SetBypassed(true);
        var command = new DbmCommand(commandText);
        await commlink.HandleCommandAsync(command, session).ConfigureAwait(false);
        return (string) command.Result;
    }
}
