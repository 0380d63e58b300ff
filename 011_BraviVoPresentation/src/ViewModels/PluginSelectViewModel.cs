/*
 * Two immutable records: a labelled device option by session, and a numbered step.
 */
namespace BraviVo.Presentation.ViewModels;

public sealed record DeviceOption(string SessionId, string Label);

public sealed record StepItem(int Number, string Text);
