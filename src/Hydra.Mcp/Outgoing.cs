using System.ComponentModel;
using Hydra.Engine;

namespace Hydra.Mcp;

/// <summary>
/// What <c>send_message</c> would send: everything about an outgoing message, named so a
/// person can decide on it.
/// </summary>
/// <param name="From">The account it will leave from.</param>
/// <param name="To">Its recipients, joined with ", ", exactly as the compose window shows them.</param>
/// <param name="Cc">Its copies, joined the same way; empty when there are none.</param>
/// <param name="Bcc">Its hidden copies; empty when there are none.</param>
/// <param name="Subject">The subject, "(no subject)" when it is empty, the way a message is shown.</param>
/// <param name="Body">The text that will be sent.</param>
public sealed record OutgoingPreview(
    [Description("The account it will leave from.")] string From,
    [Description("Its recipients, joined with \", \", exactly as the compose window shows them.")] string To,
    [Description("Its copies, joined the same way; empty when there are none.")] string Cc,
    [Description("Its hidden copies; empty when there are none.")] string Bcc,
    [Description("The subject, \"(no subject)\" when it is empty, the way a message is shown.")] string Subject,
    [Description("The text that will be sent.")] string Body);
