using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalmeVik.Core.Iso8583.Models;

namespace GalmeVik.Views
{
	/// <summary>
	/// Edits the structure and wrapper of one field's subfields - names, lengths, formats, nesting and
	/// composition. Values are not entered here; they live on the test case and are resolved at build time.
	/// </summary>
	public partial class SubFieldEditorWindow : Window
	{
		private readonly FieldItem _field;
		/// <summary>
		/// The tree of top-level items is the source of truth; _rows is only a flattened view
		/// rebuilt from it after every change.
		/// </summary>
		private readonly List<SubFieldItem> _roots = new List<SubFieldItem>();
		private readonly ObservableCollection<SubFieldItem> _rows = new ObservableCollection<SubFieldItem>();

		/// <summary>True when the user saved; false when they cancelled or closed the window.</summary>
		public bool IsSaved { get; private set; }

		public SubFieldEditorWindow(FieldItem field)
		{
			InitializeComponent();

			_field = field;

			TxtFieldInfo.Text = $"Subfields for Field {field.FieldNumber}: {field.Name}";

			CmbComposition.ItemsSource = SubFieldItem.AllCompositions;
			CmbComposition.SelectedItem = field.Composition;
			TxtWrapperTag.Text = field.WrapperTag ?? string.Empty;

			// Imported subfields become top-level items with no parent.
			if (field.OriginalField?.SubFields != null)
				foreach (var subField in field.OriginalField.SubFields.OrderBy(sf => sf.Order))
					_roots.Add(SubFieldItem.From(subField, null));

			SubfieldsGrid.ItemsSource = _rows;
			Rebuild();
			UpdateCompositionHint();

			// Hooked after the initial selection so the hint is set once explicitly rather than
			// through the event.
			CmbComposition.SelectionChanged += (_, _) => UpdateCompositionHint();
		}

		/// <summary>Flattens the tree (depth first) for the grid, which has no native tree support.</summary>
		private void Rebuild()
		{
			// Clearing first keeps the grid from showing stale rows after a delete or renumber.
			_rows.Clear();
			Walk(_roots);
			TxtStructure.Text = DescribeStructure();
		}

		private void Walk(IEnumerable<SubFieldItem> items)
		{
			// Each level is sorted by Order independently, so a child always appears directly
			// below its parent and before the parent's next sibling.
			foreach (var item in items.OrderBy(i => i.Order))
			{
				_rows.Add(item);
				Walk(item.Children);
			}
		}

		private string DescribeStructure()
		{
			var total = _rows.Count;
			var nested = _rows.Count(r => r.Children.Count > 0);
			// Levels are the deepest Depth plus one; an empty list reports zero instead of
			// throwing from Max.
			var depth = _rows.Count == 0 ? 0 : _rows.Max(r => r.Depth) + 1;

			return total == 0
				? "No subfields yet."
				: $"{total} subfield(s), {nested} with children, {depth} level(s) deep.";
		}

		/// <summary>Explains the selected composition, and only enables the wrapper tag where it applies.</summary>
		private void UpdateCompositionHint()
		{
			// SelectedItem holds a boxed enum; with nothing selected the cast yields null and the
			// hint falls back to Auto.
			var composition = CmbComposition.SelectedItem as SubFieldComposition? ?? SubFieldComposition.Auto;

			TxtCompositionHint.Text = composition switch
			{
				SubFieldComposition.Auto => "Inferred: BER-TLV for an EMV/ICC field, otherwise the subfields are joined as entered.",
				SubFieldComposition.Concat => "Subfield values are joined exactly as entered. A short value shifts everything after it.",
				SubFieldComposition.Fixed => "Positional. Each subfield is padded or truncated to its length - numeric zero-filled on the left, the rest space-filled on the right.",
				SubFieldComposition.Tlv => "BER-TLV over the top-level subfields. The tag is the name prefix, the length comes from the hex value.",
				SubFieldComposition.NestedTlv => "BER-TLV all the way down: a subfield with children is built first and wrapped in its own tag. Set a wrapper tag to wrap the whole result.",
				SubFieldComposition.TokenBuffer => "Framed buffer. Mark one subfield Buffer header and one Element header; inside those, mark the Count, Total length, Element id and Element length slots.",
				_ => string.Empty
			};

			//The wrapper tag only means something where the composed value is wrapped once at the end.
			var wrapperUsed = composition == SubFieldComposition.NestedTlv;
			TxtWrapperTag.IsEnabled = wrapperUsed;
			WrapperPanel.Opacity = wrapperUsed ? 1.0 : 0.4;
		}

		private void BtnAddSubfield_Click(object sender, RoutedEventArgs e)
		{
			AddUnder(null);
		}

		private void BtnAddChild_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button button && button.Tag is SubFieldItem parent)
				AddUnder(parent);
		}

		private void AddUnder(SubFieldItem? parent)
		{
			var siblings = parent?.Children ?? _roots;

			//New subfields start about two bytes and plain alphanumeric; the user writes the real shape.
			var order = siblings.Count == 0 ? 0 : siblings.Max(s => s.Order) + 1;

			var item = new SubFieldItem
			{
				Parent = parent,
				Name = parent == null ? $"SubField {order + 1}" : $"{parent.Name} element {order + 1}",
				Order = order,
				Length = 2,
				Format = "AN",
				Mandatory = false
			};

			siblings.Add(item);

			//Record the change on the parent so a saved field keeps the shape the user typed, not the
			//shape the XML imported with. A top-level item has no parent to record on.
			parent?.NotifyStructureChanged();
			Rebuild();
		}

		private void BtnDeleteSubfield_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not Button button || button.Tag is not SubFieldItem item)
				return;

			// Removing the item from its sibling list also drops its whole subtree from the grid,
			// since children are only reached through their parent.
			var siblings = item.Parent?.Children ?? _roots;
			siblings.Remove(item);

			//Renumber the level being edited, so the XML does not save with a hole in the numbering.
			var renumbered = siblings.OrderBy(s => s.Order).ToList();
			// Reassigns 0..n-1 in the current order: siblings 0, 1, 2 with 1 deleted become 0 and
			// 1.
			for (var i = 0; i < renumbered.Count; i++)
				renumbered[i].Order = i;

			item.Parent?.NotifyStructureChanged();
			Rebuild();
		}

		private void BtnSave_Click(object sender, RoutedEventArgs e)
		{
			// Without an underlying field nothing is written, yet the window still reports itself
			// as saved.
			if (_field.OriginalField != null)
			{
				_field.OriginalField.Composition = CmbComposition.SelectedItem is SubFieldComposition composition
					? composition
					: SubFieldComposition.Auto;

				// Saved even while the box is disabled, so a tag kept under another composition
				// survives the round trip.
				_field.OriginalField.WrapperTag = TxtWrapperTag.Text?.Trim() ?? string.Empty;

				// Only the roots are applied here; each root's Apply is relied on to carry its own
				// children.
				_field.OriginalField.SubFields = _roots
					.OrderBy(r => r.Order)
					.Select(r => r.Apply())
					.ToList();

				// The spec editor saves from the row, so the row carries the choice as well.
				_field.Composition = _field.OriginalField.Composition;
				_field.WrapperTag = _field.OriginalField.WrapperTag;

				// Counts top-level subfields only, not nested ones.
				_field.SubFieldsCount = _field.OriginalField.SubFields.Count;
			}

			IsSaved = true;
			Close();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			IsSaved = false;
			Close();
		}
	}
}
