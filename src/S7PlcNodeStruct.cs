/*
 * Named group of nodes whose titles are unique ignoring case. AddNode rejects blank or duplicate
 * titles with ArgumentException. UpdateOrAddNode replaces a same-titled node in place or appends
 * it. Lookups and removals with a blank title return null or false. Nodes exposes a read-only
 * wrapper over the live list.
 */
namespace SolleRa.S7;

public class S7PlcNodeStruct
{
    private readonly List<S7PlcNode> _nodes;

    public S7PlcNodeStruct(string name)
    {
        // Only the constructor checks the name; later assignments to Name are not validated.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("结构体名称不能为空。", nameof(name));
        Name = name;
        _nodes = [];
    }

    public string Name { get; set; }

    /// <summary>
    /// A new wrapper on each access, and it reflects later additions and removals.
    /// </summary>
    public IReadOnlyList<S7PlcNode> Nodes => _nodes.AsReadOnly();

    public int Count => _nodes.Count;

    public void AddNode(S7PlcNode node)
    {
        ArgumentNullException.ThrowIfNull(node, nameof(node));
        if (string.IsNullOrWhiteSpace(node.Title))
            throw new ArgumentException("节点的Title不能为空。", nameof(node.Title));
        // Case-insensitive, so "Pump" and "PUMP" collide.
        if (_nodes.Any(n => n.Title.Equals(node.Title, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"标题为 '{node.Title}' 的节点已存在于结构体 '{Name}' 中。",
                nameof(node.Title));
        _nodes.Add(node);
    }

    public bool RemoveNode(string nodeTitle)
    {
        if (string.IsNullOrWhiteSpace(nodeTitle)) return false;
        var nodeToRemove = _nodes.FirstOrDefault(n => n.Title.Equals(nodeTitle, StringComparison.OrdinalIgnoreCase));
        return nodeToRemove != null && _nodes.Remove(nodeToRemove);
    }

    public S7PlcNode? GetNode(string nodeTitle)
    {
        if (string.IsNullOrWhiteSpace(nodeTitle)) return null;
        return _nodes.FirstOrDefault(n => n.Title.Equals(nodeTitle, StringComparison.OrdinalIgnoreCase));
    }

    public void ClearNodes()
    {
        _nodes.Clear();
    }

    public void UpdateOrAddNode(S7PlcNode nodeToUpdateOrAdd)
    {
        ArgumentNullException.ThrowIfNull(nodeToUpdateOrAdd, nameof(nodeToUpdateOrAdd));
        if (string.IsNullOrWhiteSpace(nodeToUpdateOrAdd.Title))
            throw new ArgumentException("节点的Title不能为空。", nameof(nodeToUpdateOrAdd.Title));
        // Replacement keeps the node's position in the list.
        var index = _nodes.FindIndex(n => n.Title.Equals(nodeToUpdateOrAdd.Title, StringComparison.OrdinalIgnoreCase));
        if (index != -1)
            _nodes[index] = nodeToUpdateOrAdd;
        else
            _nodes.Add(nodeToUpdateOrAdd);
    }
}
