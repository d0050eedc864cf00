using System;

namespace Galvoza.Core.Utilities
{
	/// <summary>
	/// Static wrappers over Array.Copy, Buffer.BlockCopy and Array.Reverse. The long overloads
	/// accept 64-bit counts and indexes, but only values that fit in an int get through.
	/// </summary>
	internal sealed class ArrayHelper
	{		
		/// <summary>
		/// Copies a range of elements from an System.Array starting 
		/// at the first element and pastes them to another
		/// System.Array starting at the first element.
		/// The length is specified as a 32-bit integer.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>		
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="count">
		/// A 32-bit integer that represents the number of elements 
		/// to copy.
		/// </param>
		public static void Copy(Array srcArray, Array destArray, int count) 
		{
			// Array.Copy converts element types where the conversion is allowed. It also copies
			// overlapping ranges of the same array correctly.
			Array.Copy(srcArray, destArray, count);
		}

		/// <summary>
		/// Copies a range of elements from an System.Array starting at
		/// the specified source index and pastes them to another System.Array
		/// starting at the specified destination index. The length and the 
		/// indexes are specified as 32-bit integers.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>
		/// <param name="srcIndex">
		/// A 32-bit integer that represents the index in the System.Array
		/// at which copying begins.
		/// </param>
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="destIndex">
		/// A 32-bit integer that represents the index in the destArray
		/// at which storing begins.
		/// </param>
		/// <param name="count">
		/// A 32-bit integer that represents the number of elements to copy.
		/// </param>
		public static void Copy(Array srcArray, int srcIndex, Array destArray, 
			int destIndex, int count) 
		{
			// Both ranges must lie inside their arrays, or Array.Copy throws before copying
			// anything.
			Array.Copy(srcArray, srcIndex, destArray, destIndex, count);
		}

		/// <summary>
		/// Copies a range of elements from an System.Array starting 
		/// at the first element and pastes them to another array starting
		/// at the first element. The length is specified as a 64-bit integers.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="count">
		/// A 64-bit integer that represents the number of elements 
		/// to copy.
		/// </param>
		public static void Copy(Array srcArray, Array destArray, long count) 
		{
			// The int zeros widen to long, so this binds to the 64-bit overload below and goes
			// through its range check.
			ArrayHelper.Copy(srcArray, 0, destArray, 0, count);
		}

		/// <summary>
		/// Copies a range of elements from an System.Array starting at
		/// the specified source index and pastes them to another System.Array
		/// starting at the specified destination index. The length and the 
		/// indexes are specified as 64-bit integers.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>
		/// <param name="srcIndex">
		/// A 64-bit integer that represents the index in the System.Array
		/// at which copying begins.
		/// </param>
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="destIndex">
		/// A 64-bit integer that represents the index in the destArray
		/// at which storing begins.
		/// </param>
		/// <param name="count">
		/// A 64-bit integer that represents the number of elements to copy.
		/// </param>
		public static void Copy(Array srcArray, long srcIndex, Array destArray, 
			long destIndex, long count) 
		{
			// This check comes before the casts because narrowing is unchecked: 2,147,483,648
			// (Int32.MaxValue + 1) would become Int32.MinValue. Negative values pass this test and
			// are left to Array.Copy, which throws ArgumentOutOfRangeException for them.
			if ((srcIndex > Int32.MaxValue) 
				|| (destIndex > Int32.MaxValue) 
				|| (count > Int32.MaxValue)) 
			{
				throw new IndexOutOfRangeException("Cannot index Array with larger than Int32 values");
			}
			
			Array.Copy(srcArray, (int)srcIndex, destArray, (int)destIndex, 
				(int)count);
		}

		/// <summary>
		/// Overloaded function: Copies a range of elements from a System.Array 
		/// starting at the first element and pastes them to another array starting
		/// at the first element. The length is specified as a 32-bit integers.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="count">
		/// A 32-bit integer that represents the number of elements 
		/// to copy.
		/// </param>
		public static void Copy(byte[] srcArray, byte[] destArray, int count) 
		{			
			// Buffer.BlockCopy counts bytes, not elements. For byte arrays the two are the same.
			Buffer.BlockCopy(srcArray, 0, destArray, 0, count);
		}

		/// <summary>
		/// Overloaded function: Copies a range of elements from a System.Array starting at
		/// the specified source index and pastes them to another System.Array
		/// starting at the specified destination index. The length and the 
		/// indexes are specified as 32-bit integers.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>
		/// <param name="srcIndex">
		/// A 32-bit integer that represents the index in the System.Array
		/// at which copying begins.
		/// </param>
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="destIndex">
		/// A 32-bit integer that represents the index in the destArray
		/// at which storing begins.
		/// </param>
		/// <param name="count">
		/// A 32-bit integer that represents the number of elements to copy.
		/// </param>
		public static void Copy(byte[] srcArray, int srcIndex, byte[] destArray, 
			int destIndex, int count) 
		{
			Buffer.BlockCopy(srcArray, srcIndex, destArray, destIndex, count);			
		}

		/// <summary>
		/// Copies a range of elements from a System.Array starting 
		/// at the first element and pastes them to another System.Array 
		/// starting at the first element. The length is specified as a 64-bit integer.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="count">
		/// A 64-bit integer that represents the number of elements 
		/// to copy.
		/// </param>
		public static void Copy(byte[] srcArray, byte[] destArray, long count) 
		{
			// The 0L literals pick the byte[] long overload rather than the System.Array one.
			ArrayHelper.Copy(srcArray, 0L, destArray, 0L, count);
		}

		/// <summary>
		/// Copies a range of elements from a System.Array starting at
		/// the specified source index and pastes them to another System.Array
		/// starting at the specified destination index. The length and the 
		/// indexes are specified as 64-bit integers.
		/// </summary>
		/// <param name="srcArray">
		/// The System.Array that contains the data to copy.
		/// </param>
		/// <param name="srcIndex">
		/// A 64-bit integer that represents the index in the System.Array
		/// at which copying begins.
		/// </param>
		/// <param name="destArray">
		/// The System.Array that receives the data.
		/// </param>
		/// <param name="destIndex">
		/// A 64-bit integer that represents the index in the destArray
		/// at which storing begins.
		/// </param>
		/// <param name="count">
		/// A 64-bit integer that represents the number of elements to copy.
		/// </param>
		public static void Copy(byte[] srcArray, long srcIndex, byte[] destArray, 
			long destIndex, long count) 
		{
			// Same bound as the System.Array version. Negative values are left to Buffer.BlockCopy
			// to reject.
			if ((srcIndex > Int32.MaxValue) 
				|| (destIndex > Int32.MaxValue) 
				|| (count > Int32.MaxValue)) 
			{
				throw new IndexOutOfRangeException("Cannot index array with larger than Int32 values");
			}
			
			Buffer.BlockCopy(srcArray, (int)srcIndex, destArray, (int)destIndex, 
				(int)count);			
		}

		/// <summary>
		/// Reverses the sequence of the elements in the entire one-dimensional
		/// System.Array.
		/// </summary>
		/// <param name="array">
		/// The one-dimensional System.Array to reverse.
		/// </param>
		public static void Reverse(Array array) 
		{
			// Array.Reverse throws RankException for arrays with more than one dimension.
			Array.Reverse(array);
		}
		
		/// <summary>
		/// Reverses the sequence of the elements in a range of elements in
		/// a one-dimensional System.Array.
		/// </summary>
		/// <param name="array">
		/// The one-dimensional System.Array to reverse.
		/// </param>
		/// <param name="index">
		/// The starting index of the section to reverse.
		/// </param>		
		/// <param name="count">
		/// The number of elements in the section to reverse.
		/// </param>
		public static void Reverse(Array array, int index, int count) 
		{
			Array.Reverse(array, index, count);
		}

		/// <summary>
		/// Cannot call constructor of this class.
		/// </summary>
		private ArrayHelper() 
		{
			// Throwing here also stops instances created through reflection, not only through
			// normal construction.
			throw new InvalidOperationException("Cannot instantiate this class");
		}
	} // class ArrayHelper
} // namespace Galvoza.Core.Utilities
