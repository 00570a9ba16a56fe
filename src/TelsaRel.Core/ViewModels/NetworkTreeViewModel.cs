/*
 * Builds a display tree of device runtime states in which each node holds its children and an
 * optional parent link. Adding a node to Children does not set its Parent, so the code that builds
 * the tree must set both.
 */
using System.Collections.ObjectModel;
using System.Linq;
using TelsaRel.App.Models;

namespace TelsaRel.App.ViewModels;

public sealed class NetworkTreeNode
{
    public NetworkTreeNode(DeviceRuntimeState state)
    {
        State = state;
        Children = new ObservableCollection<NetworkTreeNode>();
    }

    public DeviceRuntimeState State { get; }
    public ObservableCollection<NetworkTreeNode> Children { get; }
    public NetworkTreeNode? Parent { get; set; }
    /// <summary>
    /// A node with no Parent is labelled as the root device.
    /// </summary>
    public string ParentName => Parent?.State.Name ?? "Корневое устройство";
    public string ChildrenText => Children.Count == 0
        ? "Нет дочерних устройств"
        : string.Join(", ", Children.Select(child => child.State.Name));
    public string BranchSummary => Children.Count == 0
        ? "Корневой узел или лист"
        : $"Дочерних: {Children.Count}";
}
