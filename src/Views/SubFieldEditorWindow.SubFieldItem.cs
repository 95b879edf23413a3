/*
 * Wraps an ISO 8583 sub-field model as a bindable tree node for an editor. From builds the tree
 * recursively, sorting children by Order and linking each to its parent. Edits go through setters
 * that raise PropertyChanged. Apply walks the tree back into model objects. Code that adds or
 * removes Children must call NotifyStructureChanged, because the list raises no notifications.
 */
namespace GalmeVik.Views;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using GalmeVik.Core.Iso8583.Models;

/// <summary>
/// One editable node in the sub-profile item tree.
/// Sub-field items nest arbitrarily deep (a node with SubFields becomes a container).
/// </summary>
public class SubFieldItem : INotifyPropertyChanged
{
	private string _name = "";
	private int _order;
	private int _length;
	private string _format = "AN";
	private bool _mandatory;
	private SubFieldRole _role;
	private SubFieldComposition _composition;

	public SubFieldItem() { }

	/// <summary>
	/// Computed once and shared by every instance; Roles and Compositions return these same lists.
	/// </summary>
	public static IReadOnlyList<SubFieldRole> AllRoles { get; } = Enum.GetValues<SubFieldRole>();
	public static IReadOnlyList<SubFieldComposition> AllCompositions { get; } = Enum.GetValues<SubFieldComposition>();

	/// <summary>
	/// Only From sets this; items built with the constructor keep null, so Apply creates a fresh
	/// model for them.
	/// </summary>
	public IsoSubField? Source { get; private init; }
	public SubFieldItem? Parent { get; set; }
	public List<SubFieldItem> Children { get; } = new List<SubFieldItem>();

	/// <summary>
	/// Walks up the Parent chain on every read: a root is 0, a grandchild 2, giving an Indent of
	/// 44.
	/// </summary>
	public int Depth => Parent != null ? Parent.Depth + 1 : 0;
	public Thickness Indent => new Thickness(Depth * 22, 0, 0, 0);
	public bool HasChildren => Children.Count > 0;
	/// <summary>
	/// Empty for leaves, otherwise the count, such as "3".
	/// </summary>
	public string ChildLabel => Children.Count != 0 ? $"{Children.Count}" : "";

	public IReadOnlyList<SubFieldRole> Roles => AllRoles;
	public IReadOnlyList<SubFieldComposition> Compositions => AllCompositions;

	public static SubFieldItem From(IsoSubField source, SubFieldItem? parent)
	{
		var item = new SubFieldItem
		{
			Source = source,
			Parent = parent,
			Name = source.Name,
			Order = source.Order,
			Length = source.Length,
			Format = source.Format,
			Mandatory = source.Mandatory,
			Role = source.Role,
			Composition = source.Composition
		};
		// OrderBy is stable, so children with equal Order keep their source order.
		foreach (var child in source.SubFields.OrderBy(static c => c.Order))
		{
			item.Children.Add(From(child, item));
		}

		return item;
	}

	/// <summary>Writes editor state back to the model, rebuilding the whole sub‑field tree.</summary>
	public IsoSubField Apply()
	{
		// Writes into the loaded model in place, and replaces its SubFields list, so children no
		// longer in Children are dropped.
		var m = Source ?? new IsoSubField();
		m.Name = Name;
		m.Order = Order;
		m.Length = Length;
		m.Format = Format;
		m.Mandatory = Mandatory;
		m.Role = Role;
		m.Composition = Composition;
		m.SubFields = Children.OrderBy(static c => c.Order).Select(static c => c.Apply()).ToList();
		return m;
	}

	internal void NotifyStructureChanged()
	{
		OnPropertyChanged(nameof(HasChildren));
		OnPropertyChanged(nameof(ChildLabel));
	}

	/// <summary>
	/// Each setter raises PropertyChanged even when the value is unchanged.
	/// </summary>
	public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
	public int Order { get => _order; set { _order = value; OnPropertyChanged(); } }
	public int Length { get => _length; set { _length = value; OnPropertyChanged(); } }
	public string Format { get => _format; set { _format = value; OnPropertyChanged(); } }
	public bool Mandatory { get => _mandatory; set { _mandatory = value; OnPropertyChanged(); } }
	public SubFieldRole Role { get => _role; set { _role = value; OnPropertyChanged(); } }
	public SubFieldComposition Composition { get => _composition; set { _composition = value; OnPropertyChanged(); } }

	public event PropertyChangedEventHandler? PropertyChanged;
	protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
