namespace Hydra.Mcp;

/// <summary>Says what is wrong with a recipient in a way the assistant can pass on or mend.</summary>
public static class RecipientProblemPhrase
{
    /// <param name="outcome">What did not happen because of it, such as "the message has not been sent".</param>
    public static string Describe(RecipientProblem problem, string outcome) =>
        $"\"{problem.Entry}\" in {problem.Field} is not an email address; find_contacts finds a person's address, so {outcome}.";
}
