/*
 * Checks the small rules Hydra.Mcp applies on its own, calling each static helper directly with
 * fixed inputs and no server or store: contact matching, recipient checking and its wording, reply
 * subjects, and the sentence a MailChange gives.
 */
using Hydra.Engine;
using Xunit;

namespace Hydra.Mcp.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Two people share the first name Sam, so a one-word query finds both in this array's order,
    /// and only Sam Ortiz's address starts with "sortiz", which no word of any name does.
    /// </summary>
    private static readonly Contact[] People =
    [
        new("Sam Lee", "sam.lee@example.net"),
        new("Sam Ortiz", "sortiz@example.org"),
        new("Priya Shah", "priya@example.org"),
    ];

    /// <summary>
    /// For "sam sortiz", only Sam Ortiz matches: "sortiz" starts none of his name words and is then
    /// the single unmatched word, and it starts his address. For "sam shah", Sam Lee and Sam Ortiz
    /// each leave "shah" unmatched, and Priya Shah leaves "sam" unmatched, with no address starting
    /// with the leftover word, so nobody is found.
    /// </summary>
    [Theory]
    [InlineData("sam", "Sam Lee,Sam Ortiz")]
    [InlineData("SHA", "Priya Shah")]
    [InlineData("sam sortiz", "Sam Ortiz")]
    [InlineData("sam shah", "")]
    public void ContactSearch_needs_every_word_to_start_a_name_word_or_one_to_start_the_address(string query, string expected) =>
        Assert.Equal(expected, string.Join(",", ContactSearch.Suggest(People, query, 10).Select(c => c.Name)));

    [Fact]
    public void RecipientAddresses_names_the_first_entry_that_is_not_an_address_and_ignores_blanks()
    {
        // Blank entries between the semicolons are dropped, and the display-name form in angle
        // brackets is accepted by MailAddress.TryCreate, so this field has no problem.
        Assert.Null(RecipientAddresses.FirstProblem("To", " ; sam.lee@example.net;; Priya <priya@example.org>; "));

        // Both "Sam Ortiz" and "nobody" fail, but only the first failing entry is returned.
        RecipientProblem? problem = RecipientAddresses.FirstProblem("CC", "sam.lee@example.net; Sam Ortiz; nobody");

        Assert.Equal(new RecipientProblem("CC", "Sam Ortiz"), problem);
        string said = RecipientProblemPhrase.Describe(problem!, "the draft has not been saved");
        Assert.Contains("Sam Ortiz", said);
        Assert.Contains("CC", said);
        Assert.EndsWith(", so the draft has not been saved.", said);
    }

    [Theory]
    [InlineData("Lunch", "Re: Lunch")]
    [InlineData("RE: Lunch", "RE: Lunch")]
    public void MailSubject_ForReply_does_not_double_Re(string subject, string expected) =>
        Assert.Equal(expected, MailSubject.ForReply(subject));

    [Theory]
    [InlineData(MailChangeKind.Archived, 1, "Hydra archived a message. Press Control Z to put it back.")]
    [InlineData(MailChangeKind.Deleted, 3, "Hydra deleted 3 messages. Press Control Z to put them back.")]
    [InlineData(MailChangeKind.MarkedJunk, 2, "Hydra moved 2 messages to Junk.")]
    [InlineData(MailChangeKind.MarkedNotJunk, 1, "Hydra moved a message back to your Inbox.")]
    public void MailChange_Sentence_counts_the_messages_and_offers_undo_only_where_it_can(
        MailChangeKind kind, int count, string expected)
    {
        // Makes count messages, each starting in INBOX under id i and with newi as its id after
        // the change, so the sentence can be checked for one and for several messages.
        ChangedMessage[] messages = [.. Enumerable.Range(1, count)
            .Select(i => new ChangedMessage(new Message { Id = $"{i}", FolderId = "INBOX" }, $"new{i}"))];

        Assert.Equal(expected, new MailChange(null!, kind, messages, null).Sentence("Hydra"));
    }
}
