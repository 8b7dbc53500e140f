/*
 * Delegates prompt building unchanged to PromptStudioBuilder's project-analysing Build overload.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Prompts;

public static class AgentPromptBuilder
{
    public static AgentPromptBundle Build(AgentPromptRequest request)
        => PromptStudioBuilder.Build(request);
}
