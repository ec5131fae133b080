/*
 * Holds the shared parts of the WPF capture record format and of rendering. Every record starts
 * with an RdiWpfRenderingState byte. CaptureRenderTargetToRdiRecord appends PNG data after an OK
 * state, and CaptureRenderingErrorToRdiRecord appends a character count and UTF-16 text only when
 * it is given a message. CheckRenderingIsPossible probes once whether WPF can draw at all and
 * caches the answer for every capturer.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Windows.Shapes;

	using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

	/// <summary>
	/// Each value is stored as one byte in a record, so the numeric values must stay in step with
	/// what RdiWpfCapturedDataViewer decodes; reordering the members changes the meaning of stored
	/// records.
	/// </summary>
	public enum RdiWpfRenderingState : byte
	{
		OK,
		IsNull,
		NoRenderableBoundaries,
		NoRenderSize,
		UnsupportedType,
		NoRendererAvailable,
		Exception,
	}

	public static class RdiWpfRenderingHelper
	{
		/// <summary>
		/// The cached result lives in a plain static, so it is computed on the first call and
		/// shared across threads.
		/// </summary>
		public static bool CheckRenderingIsPossible()
		{
			if (!_isAbleToRender.HasValue)
				_isAbleToRender = checkIfRendererIsPresent();

			return _isAbleToRender.Value;
		}

		/// <summary>
		/// Renders a 1x1 red rectangle; opaque red in Pbgra32 reads as 0, 0, 255, 255, while four
		/// zero bytes mean nothing was drawn.
		/// </summary>
		private static bool checkIfRendererIsPresent()
		{
			Rectangle rectangle = new Rectangle();
			rectangle.Fill = new SolidColorBrush(Colors.Red);
			rectangle.Width = 1;
			rectangle.Height = 1;

			rectangle.Measure(new Size(1, 1));
			rectangle.Arrange(new Rect(new Size(1, 1)));

			RenderTargetBitmap renderTarget = new RenderTargetBitmap(1, 1, 96, 96, PixelFormats.Pbgra32);
			renderTarget.Render(rectangle);

			byte[] pixels = new byte[4];
			renderTarget.CopyPixels(pixels, 4, 0);

			if (pixels[0] == 0 && pixels[1] == 0 && pixels[2] == 0 && pixels[3] == 0)
				return false;

			return true;
		}

		private static bool IsHardwareAccelerationAvailable()
		{
			return (RenderCapability.Tier >> 16) >= 2;
		}

		public static unsafe AllocatedRecord CaptureRenderTargetToRdiRecord(BitmapSource renderTarget, RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext, string name)
		{
			if (_bitmapStream == null)
				_bitmapStream = new MemoryStream(16 * 1024);

			_bitmapStream.Position = 0;

			PngBitmapEncoder encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(renderTarget));

			// Encodes into a new stream whose GetBuffer array can be longer than Length, so only
			// Length bytes are copied below.
			MemoryStream imageStream = new MemoryStream();
			encoder.Save(imageStream);

			FieldInfo renderTargetBitmapField = renderTarget.GetType().GetField("_renderTargetBitmap");
			IDisposable renderTargetBitmap = renderTargetBitmapField == null ? null : renderTargetBitmapField.GetValue(renderTarget) as IDisposable;

			if (renderTargetBitmap != null)
				renderTargetBitmap.Dispose();

			// The record holds one state byte plus the PNG, so a 1200-byte image needs 1201 bytes.
			var allocation = recordAllocator(1 + (uint)imageStream.Length, captureContext);
			if (allocation.AllocationFailed)
				return allocation.Record;

			byte* writePosition = allocation.DataWritePosition;

			{
				sbyte* stateByte = (sbyte*)writePosition;
				*stateByte = (sbyte)RdiWpfRenderingState.OK;
			}

			writePosition = writePosition + sizeof(byte);

			// Pinning the array stops the garbage collector from moving it during the raw copy.
			fixed (byte* dataBuffer = imageStream.GetBuffer())
			{
				MemoryHelper.CopyMemory(dataBuffer, writePosition, (int)imageStream.Length);
			}

			return allocation.Record;
		}

		public static unsafe AllocatedRecord CaptureRenderingErrorToRdiRecord(RdiDataCaptureRecordAllocator recordAllocator, RdiDataCaptureContext captureContext, RdiWpfRenderingState state, string message = null)
		{
			if (message == null)
			{
				var allocation = recordAllocator(sizeof(sbyte), captureContext);
				if (allocation.AllocationFailed)
					return allocation.Record;

				{
					sbyte* stateByte = (sbyte*)allocation.DataWritePosition;
					*stateByte = (sbyte)state;
				}

				return allocation.Record;
			}

			// Each UTF-16 char takes two bytes, so "Bad" takes 6 bytes, or 9 with the state byte
			// and the ushort count.
			int byteCount = message.Length * sizeof(char);

			var exceptionAllocation = recordAllocator((uint)(sizeof(byte) + sizeof(ushort) + byteCount), captureContext);
			if (exceptionAllocation.AllocationFailed)
				return exceptionAllocation.Record;

			byte* writePosition = exceptionAllocation.DataWritePosition;
			{
				sbyte* stateByte = (sbyte*)writePosition;
				ushort* messageCharacterCount = (ushort*)(writePosition + 1);

				*stateByte = (sbyte)state;
				*messageCharacterCount = (ushort)message.Length;
			}

			writePosition = writePosition + sizeof(byte) + sizeof(ushort);

			fixed (char* messageChars = message)
			{
				MemoryHelper.CopyMemory((byte*)messageChars, writePosition, byteCount);
			}

			return exceptionAllocation.Record;
		}

		[ThreadStatic]
		private static MemoryStream _bitmapStream;
		private static bool? _isAbleToRender;
	}
}
