/*
 * Records holding a notice's tag, title and body, and a color.
 */
namespace ObvaVia.Core;

internal sealed record NoticeText(string Tag, string Title, string Body);

internal sealed record NoticeAppearance(string Color);
