/*
 * Builds nested trees from flat lists with ToTree and collects descendants with ToChildList. A
 * node's parent comes from a selector or property name, and its own key comes from a selector, a
 * named property, or Id when none is given. A list of child ids narrows the tree to those nodes
 * and their ancestors.
 */
namespace VelraTro.Common.Tests;

public class TreeTests
{
    public class Node
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public IEnumerable<Node> Children { get; set; }
    }

    public class Dept
    {
        public string Code { get; set; }
        public string Up { get; set; }
        public IEnumerable<Dept> Subs { get; set; }
    }

    public class Item
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public IEnumerable<Item> Children { get; set; }
    }

    /// <summary>
    /// Nodes 1 and 5 sit at parent 0, 2 and 3 under 1, and 4 under 2.
    /// </summary>
    static List<Node> Nodes() => new() { N(1, 0), N(2, 1), N(3, 1), N(4, 2), N(5, 0) };
    static Node N(int id, int p) => new() { Id = id, ParentId = p };
    static int[] Ids(IEnumerable<Node> l) => l.Select(x => x.Id).ToArray();
    /// <summary>
    /// Dept "c" has an empty Up rather than null, yet it still becomes a root when the root value
    /// is null.
    /// </summary>
    static List<Dept> Depts() => new() { new() { Code = "a" }, new() { Code = "b", Up = "a" }, new() { Code = "c", Up = "" } };

    [Fact]
    public void BuildsTree()
    {
        var roots = Nodes().ToTree(x => x.Children, x => x.ParentId, 0).ToList();
        Assert.Equal(new[] { 1, 5 }, Ids(roots));
        Assert.Equal(new[] { 2, 3 }, Ids(roots[0].Children));
        Assert.Equal(new[] { 4 }, Ids(roots[0].Children.First().Children));
    }

    [Fact]
    public void TreeByNamesAndOtherRoots()
    {
        var roots = Nodes().ToTree("Children", "ParentId", 0, "Id").ToList();
        Assert.Equal(new[] { 1, 5 }, Ids(roots));
        Assert.Equal(new[] { 4 }, Ids(roots[0].Children.First().Children));
        // With root value 1, the children of node 1 become the roots.
        Assert.Equal(new[] { 2, 3 }, Ids(Nodes().ToTree(x => x.Children, x => x.ParentId, 1)));
        // No node has parent 9, so the result is empty.
        Assert.Empty(Nodes().ToTree(x => x.Children, x => x.ParentId, 9));
    }

    [Fact]
    public void TreeByKeyExpression()
    {
        var l = Depts();
        var roots = l.ToTree(x => x.Subs, x => x.Up, null, x => x.Code).ToList();
        Assert.Equal("a,c", string.Join(",", roots.Select(x => x.Code)));
        Assert.Equal("b", roots[0].Subs.Single().Code);
        // Dept has no Id property, so both calls without a key selector throw.
        Assert.Throws<Exception>(() => l.ToTree(x => x.Subs, x => x.Up, null));
        Assert.Throws<Exception>(() => l.ToChildList(x => x.Up, "a"));
    }

    [Fact]
    public void TreeFilteredByChildIds()
    {
        // Keeping node 4 keeps its chain 1, 2, 4 and drops 3 and 5.
        var roots = Nodes().ToTree(x => x.Children, x => x.ParentId, 0, new[] { 4 }).ToList();
        Assert.Equal(new[] { 1 }, Ids(roots));
        Assert.Equal(new[] { 2 }, Ids(roots[0].Children));
        Assert.Equal(new[] { 4 }, Ids(roots[0].Children.First().Children));
        var d = Depts().ToTree(x => x.Subs, x => x.Up, null, new[] { "b" }, x => x.Code).Single();
        Assert.Equal("a", d.Code);
        Assert.Equal("b", d.Subs.Single().Code);
        var items = new List<Item> { new() { Id = 1 }, new() { Id = 2, ParentId = 1 }, new() { Id = 3 } };
        // With int? parents and a null root, keeping child 2 keeps root 1 with only that child;
        // root 3 is dropped.
        var root = items.ToTree(x => x.Children, x => x.ParentId, null, new int?[] { 2 }).Single();
        Assert.Equal(2, root.Children.Single().Id);
    }

    [Fact]
    public void ChildList()
    {
        var l = Nodes();
        // The start node is included by default, and false leaves it out.
        Assert.Equal(new[] { 1, 2, 3, 4 }, Ids(l.ToChildList(x => x.ParentId, 1)));
        Assert.Equal(new[] { 2, 3, 4 }, Ids(l.ToChildList(x => x.ParentId, 1, false)));
        // Several start ids give each one's subtree: 2 with 4, and 5 alone.
        Assert.Equal(new[] { 2, 4, 5 }, Ids(l.ToChildList(x => x.ParentId, new[] { 2, 5 })));
        Assert.Equal(new[] { 4 }, Ids(l.ToChildList(x => x.ParentId, new[] { 2, 5 }, false)));
    }
}
