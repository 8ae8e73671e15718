/*
 * Pairs a result text with an error flag that defaults to false.
 */
namespace Stencil.Core;

internal record AgentResult(string Text, bool IsError = false);
