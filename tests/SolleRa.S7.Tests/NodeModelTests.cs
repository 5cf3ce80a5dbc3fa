/*
 * Tests S7PlcNode and S7PlcNodeStruct as plain data, with no PLC involved. It covers node
 * validation, the area each factory sets, how the feedback key is derived and then kept, equality
 * that ignores Value, and the title rules inside a struct.
 */
namespace SolleRa.S7.Tests;

public class NodeModelTests
{
    [Fact]
    public void NodeValidatesComparesAndDerivesItsFeedbackKey()
    {
        Assert.True(S7PlcNode.Create("a", "int", 1, "0").Validate());
        // An area type of T is rejected, and so is a blank offset in the next line.
        Assert.False(new S7PlcNode { Title = "a", Type = "int", Offset = "0", AreaType = "T" }.Validate());
        Assert.False(S7PlcNode.CreateDBNode("a", "int", 1, " ").Validate());
        Assert.Equal(["I", "Q", "M"], new[]
        {
            S7PlcNode.CreateINode("i", "0.0"), S7PlcNode.CreateQNode("q", "0.0"), S7PlcNode.CreateMNode("m", "0.0")
        }.Select(n => n.AreaType));

        var node = S7PlcNode.CreateMNode("Motor1", "0.1");
        // The feedback key stays empty until NeedFeedback is set. It is then fixed at Title plus
        // ".feedback", so renaming keeps Motor1. Only setting it blank makes it derive again, this
        // time from Motor2.
        Assert.Equal("", node.FeedbackNodeKey);
        node.NeedFeedback = true;
        Assert.Equal("Motor1.feedback", node.FeedbackNodeKey);
        node.Title = "Motor2";
        Assert.Equal("Motor1.feedback", node.FeedbackNodeKey);
        node.FeedbackNodeKey = " ";
        Assert.Equal("Motor2.feedback", node.FeedbackNodeKey);

        var copy = (S7PlcNode)node.Clone();
        // Equality and hash code ignore Value but take Offset into account.
        copy.Value = 5;
        Assert.Equal(node, copy);
        Assert.Equal(node.GetHashCode(), copy.GetHashCode());
        copy.Offset = "0.2";
        Assert.NotEqual(node, copy);
    }

    [Fact]
    public void StructRejectsBlankAndDuplicateTitles()
    {
        // A blank title is refused when the struct is created.
        Assert.Throws<ArgumentException>(() => new S7PlcNodeStruct(" "));
        var group = new S7PlcNodeStruct("group");
        group.AddNode(S7PlcNode.CreateDBNode("a", "int", 1, "0"));
        group.AddNode(S7PlcNode.CreateDBNode("b", "int", 1, "2"));
        group.AddNode(S7PlcNode.CreateDBNode("c", "int", 1, "4"));
        // Titles in a struct are unique ignoring case, so A clashes with a, and a node with no
        // title is refused too.
        Assert.Throws<ArgumentException>(() => group.AddNode(S7PlcNode.CreateDBNode("A", "int", 1, "6")));
        Assert.Throws<ArgumentException>(() => group.AddNode(new S7PlcNode()));

        // UpdateOrAddNode replaces b in place, keeping its position and taking the title B.
        // RemoveNode ignores case and returns false once nothing matches.
        group.UpdateOrAddNode(S7PlcNode.CreateDBNode("B", "real", 1, "2"));
        Assert.Equal(["a", "B", "c"], group.Nodes.Select(n => n.Title));
        Assert.True(group.RemoveNode("C"));
        Assert.False(group.RemoveNode("c"));
    }
}
