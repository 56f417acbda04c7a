/*
 * Three lanes a finder result can fall into: Personal, Question, Spam.
 */
namespace PhotoDesk.Core.Finder;

public enum FinderLane
{
    Personal,

    Question,

    Spam,
}
