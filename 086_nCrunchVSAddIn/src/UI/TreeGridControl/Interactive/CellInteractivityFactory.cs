/*
 * Chooses, for the CLR type of a setting value, which editor and renderer classes drive its tree
 * grid cell, and builds new instances of them by reflection. Enum types bypass the table and get a
 * StringRenderer and a DropDownValueEditor. Renderers come back initialised with the grid context
 * and value, while editors come back unactivated for the caller to activate.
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
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive
{
	public static class CellInteractivityFactory
	{
		/// <summary>
		/// Keys are matched exactly, so a derived type or a different array type finds no entry.
		/// Several types share editors: bool uses the True/False drop-down, and both dependency
		/// types share ImplicitProjectDependenciesEditor.
		/// </summary>
		static readonly Dictionary<Type, TypeToRendererEditorConfig> typeConfig = new Dictionary<Type, TypeToRendererEditorConfig>()
		{
			{ typeof(string), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(StringRenderer)) },
			{ typeof(short), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(StringRenderer))},
			{ typeof(ushort), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(StringRenderer))},
			{ typeof(int), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(StringRenderer))},
			{ typeof(uint), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(StringRenderer))},
			{ typeof(ulong), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(StringRenderer))},
			{ typeof(bool), new TypeToRendererEditorConfig(typeof(DropDownValueEditor), typeof(StringRenderer))},
			{ typeof(LightweightFont), new TypeToRendererEditorConfig(typeof(FontValueEditor), typeof(StringRenderer))},
			{ typeof(SelectorNode), new TypeToRendererEditorConfig(typeof(SelectorNodeValueEditor), typeof(StringRenderer))},
			{ typeof(FileSpec[]), new TypeToRendererEditorConfig(typeof(FileSpecValueEditor), typeof(StringRenderer)) },
			{ typeof(CustomVariable[]), new TypeToRendererEditorConfig(typeof(EnvironmentVariableValueEditor), typeof(StringRenderer))},
			{ typeof(string[]), new TypeToRendererEditorConfig(typeof(StringArrayValueEditor), typeof(StringRenderer))},
			{ typeof(CapabilitySet), new TypeToRendererEditorConfig(typeof(CapabilityValueEditor), typeof(CapabilitySetRenderer))},
			{ typeof(LightweightColor), new TypeToRendererEditorConfig(typeof(LightweightColorValueEditor), typeof(ColorRenderer))},
			{ typeof(DirectoryPath), new TypeToRendererEditorConfig(typeof(DirectoryPathValueEditor), typeof(StringRenderer))},
			{ typeof(WorkspaceBasePath), new TypeToRendererEditorConfig(typeof(WorkspaceBasePathValueEditor), typeof(StringRenderer))},
			{ typeof(ImplicitProjectDependencies), new TypeToRendererEditorConfig(typeof(ImplicitProjectDependenciesEditor), typeof(StringRenderer))},
			{ typeof(CopiedProjectDependencies), new TypeToRendererEditorConfig(typeof(ImplicitProjectDependenciesEditor), typeof(StringRenderer))},
			{ typeof(AdditionalFilesToInclude), new TypeToRendererEditorConfig(typeof(AdditionalFilesToIncludeValueEditor), typeof(StringRenderer))},
			{ typeof(AdditionalFilesToIncludeForGridProcessing), new TypeToRendererEditorConfig(typeof(AdditionalFilesToIncludeValueEditor), typeof(StringRenderer))},
			{ typeof(ToolWindowColorValues), new TypeToRendererEditorConfig(typeof(ToolWindowColorValueEditor), typeof(StringRenderer))},
			{ typeof(RelativeTimeSpan), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(RelativeTimeSpanRenderer))},
			{ typeof(CPUCoreAssignment), new TypeToRendererEditorConfig(typeof(StringValueEditor), typeof(StringRenderer))}
		};

		/// <summary>
		/// Pairs the editor and renderer types for one value type; each is instantiated through its
		/// public parameterless constructor.
		/// </summary>
		private sealed class TypeToRendererEditorConfig
		{
			public readonly Type rendererType;
			public readonly Type editorType;

			/// <summary>
			/// Arguments come editor first, then renderer, the reverse of the field declaration
			/// order.
			/// </summary>
			public TypeToRendererEditorConfig(Type editor, Type renderer)
			{
				rendererType = renderer;
				editorType = editor;
			}
		}

		public static TreeGridValueRenderer CreateRendererForValueType(Type type, object value, GridContext context)
		{
			TreeGridValueRenderer renderer;
			// Any enum type is served here, so enums need no table entries.
			if (type.IsEnum)
			{
				renderer = new StringRenderer();
			}
			else
			{
                // A null lookup result is reported as an exception naming the type.
                var config = typeConfig.TryGet(type);
				if (config == null)
					throw new Exception("Unknown type: " + type);

				renderer = (TreeGridValueRenderer) Activator.CreateInstance(config.rendererType);
			}

			// Initialisation is a separate step because the reflected constructor takes no
			// arguments.
			renderer.Initialise(context, value);
			return renderer;
		}

		/// <summary>
		/// Unlike the renderer path, an unknown type fails at the dictionary indexer with
		/// KeyNotFoundException rather than a named exception.
		/// </summary>
		public static TreeGridValueEditor CreateEditorForValueType(Type type)
		{
			if (type.IsEnum)
				return new DropDownValueEditor();

			return (TreeGridValueEditor) Activator.CreateInstance(typeConfig[type].editorType);
		}
	}
}
