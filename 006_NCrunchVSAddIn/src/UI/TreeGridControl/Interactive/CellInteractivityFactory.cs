/*
 * Maps a setting value's runtime type to the editor and renderer classes used for a tree grid
 * cell, and builds instances of them. A static table pairs each supported type with an editor type
 * and a renderer type. Both factory methods handle enums, bool and BuildEngineId first, since
 * those are not in the table. Instances are created by reflection with Activator.CreateInstance,
 * so each listed editor and renderer type needs a public parameterless constructor. Renderers are
 * initialised with the grid context and value before they are returned; editors are returned
 * uninitialised.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive
{
	public static class CellInteractivityFactory
	{
		/// <summary>
		/// Holds the editor type and renderer type for one value type as Type objects rather than
		/// instances, so each request builds a new control.
		/// </summary>
		private class TypeInteractivity
		{
			public Type ValueEditor;
			public Type ValueRenderer;

			public TypeInteractivity(Type valueEditor, Type valueRenderer)
			{
				ValueEditor = valueEditor;
				ValueRenderer = valueRenderer;
			}
		}

		/// <summary>
		/// Keyed by exact Type, so a lookup does not follow inheritance.
		/// ImplicitProjectDependencies and CopiedProjectDependencies share one editor, as do the
		/// two additional-files types, and those editors tell the variants apart themselves. A new
		/// setting type needs an entry here unless it is an enum, bool or BuildEngineId.
		/// </summary>
		private static Dictionary<Type, TypeInteractivity> _interactivityByValueType = new Dictionary<Type, TypeInteractivity>
		{
			{
				typeof(string),
				new TypeInteractivity(typeof(StringValueEditor), typeof(StringRenderer))
			},
			{
				typeof(short),
				new TypeInteractivity(typeof(StringValueEditor), typeof(StringRenderer))
			},
			{
				typeof(ushort),
				new TypeInteractivity(typeof(StringValueEditor), typeof(StringRenderer))
			},
			{
				typeof(int),
				new TypeInteractivity(typeof(StringValueEditor), typeof(StringRenderer))
			},
			{
				typeof(uint),
				new TypeInteractivity(typeof(StringValueEditor), typeof(StringRenderer))
			},
			{
				typeof(ulong),
				new TypeInteractivity(typeof(StringValueEditor), typeof(StringRenderer))
			},
			{
				typeof(LightweightFont),
				new TypeInteractivity(typeof(FontValueEditor), typeof(StringRenderer))
			},
			{
				typeof(SelectorNode),
				new TypeInteractivity(typeof(SelectorNodeValueEditor), typeof(StringRenderer))
			},
			{
				typeof(FileSpec[]),
				new TypeInteractivity(typeof(FileSpecValueEditor), typeof(StringRenderer))
			},
			{
				typeof(CustomVariable[]),
				new TypeInteractivity(typeof(EnvironmentVariableValueEditor), typeof(StringRenderer))
			},
			{
				typeof(string[]),
				new TypeInteractivity(typeof(StringArrayValueEditor), typeof(StringRenderer))
			},
			{
				typeof(CapabilitySet),
				new TypeInteractivity(typeof(CapabilityValueEditor), typeof(CapabilitySetRenderer))
			},
			{
				typeof(LightweightColor),
				new TypeInteractivity(typeof(LightweightColorValueEditor), typeof(ColorRenderer))
			},
			{
				typeof(DirectoryPath),
				new TypeInteractivity(typeof(DirectoryPathValueEditor), typeof(StringRenderer))
			},
			{
				typeof(WorkspaceBasePath),
				new TypeInteractivity(typeof(WorkspaceBasePathValueEditor), typeof(StringRenderer))
			},
			{
				typeof(ImplicitProjectDependencies),
				new TypeInteractivity(typeof(ImplicitProjectDependenciesEditor), typeof(StringRenderer))
			},
			{
				typeof(CopiedProjectDependencies),
				new TypeInteractivity(typeof(ImplicitProjectDependenciesEditor), typeof(StringRenderer))
			},
			{
				typeof(AdditionalFilesToInclude),
				new TypeInteractivity(typeof(AdditionalFilesToIncludeValueEditor), typeof(StringRenderer))
			},
			{
				typeof(AdditionalFilesToIncludeForGridProcessing),
				new TypeInteractivity(typeof(AdditionalFilesToIncludeValueEditor), typeof(StringRenderer))
			},
			{
				typeof(ToolWindowColorValues),
				new TypeInteractivity(typeof(ToolWindowColorValueEditor), typeof(StringRenderer))
			},
			{
				typeof(RelativeTimeSpan),
				new TypeInteractivity(typeof(StringValueEditor), typeof(RelativeTimeSpanRenderer))
			},
			{
				typeof(CPUCoreAssignment),
				new TypeInteractivity(typeof(StringValueEditor), typeof(StringRenderer))
			},
			{
				typeof(RdiStorageSettings),
				new TypeInteractivity(typeof(RdiStorageSettingsValueEditor), typeof(StringRenderer))
			}
		};

		/// <summary>
		/// Builds a renderer for a cell holding the given value and initialises it. A type outside
		/// the table and the special cases, such as double, throws a general Exception that names
		/// the type.
		/// </summary>
		public static TreeGridValueRenderer CreateRendererForValueType(Type type, object value, GridContext context)
		{
			TreeGridValueRenderer treeGridValueRenderer;
			// These types are absent from the table and all render as plain text; the IsEnum test
			// covers every enum type at once.
			if (type.IsEnum || type == typeof(bool) || type == typeof(BuildEngineId))
			{
				treeGridValueRenderer = new StringRenderer();
			}
			else
			{
				// A null result means the type has no entry.
				TypeInteractivity typeInteractivity = _interactivityByValueType.TryGet(type);
				if (typeInteractivity == null)
				{
					throw new Exception("Unknown renderer for type: " + type);
				}
				treeGridValueRenderer = (TreeGridValueRenderer)Activator.CreateInstance(typeInteractivity.ValueRenderer);
			}
			// Paint reads the _context and _value that Initialise sets, so a renderer must be
			// initialised before it is painted.
			treeGridValueRenderer.Initialise(context, value);
			return treeGridValueRenderer;
		}

		/// <summary>
		/// Mirrors the renderer's special cases, but gives each one a drop-down editor with its own
		/// value provider.
		/// </summary>
		public static TreeGridValueEditor CreateEditorForValueType(Type type)
		{
			if (type.IsEnum)
			{
				return new DropDownValueEditor(new EnumDropDownValueProvider());
			}
			if (type == typeof(bool))
			{
				return new DropDownValueEditor(new BoolDropDownValueProvider());
			}
			if (type == typeof(BuildEngineId))
			{
				return new DropDownValueEditor(new BuildEngineIdDropDownValueProvider());
			}
			// Unlike the renderer path, an unlisted type here fails at the dictionary indexer with
			// KeyNotFoundException rather than a descriptive message.
			return (TreeGridValueEditor)Activator.CreateInstance(_interactivityByValueType[type].ValueEditor);
		}
	}
}
