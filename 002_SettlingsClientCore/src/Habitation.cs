using Settlings.Protocol;
using Settlings.Shared.Game;

namespace Settlings.Client.Core;

/// <summary>
/// Who's living where — the one homing rule, shared by both clients. Placement is a pure function of
/// the posts in order and the settlers' ids, so it comes out the same everywhere.
/// </summary>
public static class Habitation
{
    /// <summary>
    /// Settlers to posts: posts that want a particular kind are filled first, then the open ones, each
    /// taking the free settler with the lowest id that fits. <typeparamref name="T"/> is the client's own
    /// post type.
    /// </summary>
    public static void Assign<T>(
        IReadOnlyList<T> posts, List<(int Id, SettlerKind Kind)> occupants, List<(int Post, int Settler)> into)
        where T : IPost
    {
        into.Clear();
        if (posts.Count == 0 || occupants.Count == 0)
        {
            return;
        }

        // Lowest ids first; pass 0 fills posts with a kind, pass 1 the ones open to any.
        occupants.Sort((a, b) => a.Id.CompareTo(b.Id));
        // Up to 64 flags go on the stack; beyond that an array keeps big lists off the stack.
        Span<bool> taken = occupants.Count <= 64
            ? stackalloc bool[occupants.Count]
            : new bool[occupants.Count];
        for (int pass = 0; pass < 2; pass++)
        {
            for (int slot = 0; slot < posts.Count; slot++)
            {
                var skill = posts[slot].Kind;
                // Pass 0 takes only posts with a kind, pass 1 only open posts, so specialists are
                // picked before general posts can take them.
                if ((pass == 0) != skill.HasValue)
                {
                    continue;
                }
                // A post with no fitting free settler stays empty; each post takes at most one
                // settler.
                for (int s = 0; s < occupants.Count; s++)
                {
                    if (taken[s] || (skill != null && occupants[s].Kind != skill))
                    {
                        continue;
                    }
                    taken[s] = true;
                    // The post is recorded by its index in posts, and the settler by id.
                    into.Add((slot, occupants[s].Id));
                    break;
                }
            }
        }
    }
}
