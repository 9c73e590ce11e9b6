/*
 * Names the repository branches a change can fall under; Other, the first member, is the default
 * value.
 */
namespace CloudSignerNg.Models;

public enum RepoNodeBranch
{
    Other,

    Providers,
    Readers,
    Cards,
    DataTransaction,
    SignTransaction
}
