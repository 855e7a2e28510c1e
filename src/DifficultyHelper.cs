/*
 * Builds interpolated copies of configuration objects by reflection: a deep clone of the low
 * object is made, then each public float and int field is blended toward the high object's value
 * by a delta, recursing into nested objects and arrays. An optional weights object, whose fields
 * share names with the value fields, can hold AnimationCurves that reshape the delta per field.
 * Small helpers snap numbers to steps or scale and clamp them.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Collections.Generic;

public class DifficultyHelper 
{
	/// <summary>
	/// "True" Deep Clone. Given an object source, it will recursively clone fields. Can be used to replace the Unity "MemberwiseClone" function.
	/// </summary>
	/// <param name="source"></param>
	/// <typeparam name="T"></typeparam>
	/// <returns></returns>
	public static T DeepClone<T>(T source)
	{
		return (T)DeepCloneObj(source);
	}
	
	/// <summary>
	/// Primitives, enums and strings are returned as they are; arrays and objects are rebuilt, and
	/// every instance field, public or not, is cloned recursively.
	/// </summary>
	private static object DeepCloneObj (object source)
	{
		if (source == null) {
			return null; }
		
		Type type = source.GetType();
		if (type.IsPrimitive) {
			return source;
		}
		if (type.IsEnum) {
			return source;
		}
		if (type == typeof(string)) {
			return source;
		}
		
		if (type.IsArray)
		{
			// Element type is taken from the array type itself, so only single-rank arrays fit
			// here.
			Type toInit = type.GetElementType();
			Array srcArr = (Array)source;
			Array destArr = Array.CreateInstance(toInit, srcArr.Length);
			for(int i = 0; i < srcArr.Length; i++)
			{
				destArr.SetValue(DeepClone<object>(srcArr.GetValue(i)), i);
			}
			return destArr;
		}
		
		if (type.IsClass || type.IsValueType) {
			// Class types need a parameterless constructor here; null fields keep the new
			// instance's defaults.
			object instanceClone = Activator.CreateInstance(source.GetType());
			FieldInfo[] fields = type.GetFields(BindingFlags.Public 
			                                    | BindingFlags.NonPublic | BindingFlags.Instance);
			foreach(FieldInfo field in fields) 
			{
				object value = field.GetValue(source);
				if (value != null) 
				{
					field.SetValue(instanceClone, DeepClone<object>(value));
				}
			}
			return instanceClone;
		}

		return null;
	}

	/// <summary>
	/// Averages the fields between two objects of the same type. 
	/// </summary>
	/// <param name="lowest"></param>
	/// <param name="highest"></param>
	/// <param name="delta">Delta.</param>
	/// <typeparam name="T"></typeparam>
	public static T AverageFields<T>(T lowest, T highest, float delta)
	{
		T target = DeepClone<T>(lowest);
		Dictionary<FieldInfo, FieldInfo> lookupTable = new Dictionary<FieldInfo, FieldInfo>();
		AverageFields(target, lowest, highest, null, delta, ref lookupTable);
		return target;
	}
	
	/// <summary>
	/// Averages the fields between two objects of the same type. 
	/// </summary>
	/// <param name="lowest"></param>
	/// <param name="highest"></param>
	/// <param name="delta">Delta.</param>
	/// <typeparam name="T"></typeparam>
	public static T AverageFields<T, W>(T lowest, T highest, W weights, float delta)
	{
		Dictionary<FieldInfo, FieldInfo> lookupTable = new Dictionary<FieldInfo, FieldInfo>();

		if (weights != null)
		{
			// The name map is built once up front, so AverageFields can look up each value field's
			// weight field directly.
			findTypes(lowest.GetType(), weights.GetType(), ref lookupTable);
		}
		
		T target = DeepClone<T>(lowest);
		AverageFields(target, lowest, highest, weights, delta, ref lookupTable);
		return target;
		
	}
	
	private static void findTypes(Type fields, Type weights, ref Dictionary<FieldInfo, FieldInfo> lookupTable)
	{
		// Pairs public fields by name only, keeping the first match per field, and descends into
		// class-typed fields so that nested weights land in the same table.
		FieldInfo[] fieldNames = fields.GetFields();

		FieldInfo[] weightsNames = weights.GetFields();

		foreach (FieldInfo iField in fieldNames)
		{
			foreach (FieldInfo iWeight in weightsNames)
			{
				if (iField.Name == iWeight.Name && !lookupTable.ContainsKey(iField))
				{
					lookupTable.Add(iField, iWeight);
					if (iField.FieldType.IsClass)
					{
						findTypes(iField.FieldType, iWeight.FieldType, ref lookupTable);
					}
				}
			}
		}
	}

	private static void AverageFields(object target, object lowest, object highest, object weight, float delta, ref Dictionary<FieldInfo, FieldInfo> lookupTable)
	{
		// Only public fields are blended, while DeepClone also copied private ones, so private
		// fields keep lowest's values.
		FieldInfo[] fields = target.GetType().GetFields();
		foreach (FieldInfo iField in fields)
		{
			float weightedDelta = delta;
			AnimationCurve iWeightCurve = null;
			if (weight != null && lookupTable.ContainsKey(iField))
			{
				iWeightCurve = lookupTable[iField].GetValue(weight) as AnimationCurve;
			}
			
			// A curve with keys replaces delta with its value at delta; fields without a curve use
			// delta unchanged.
			if (iWeightCurve != null && iWeightCurve.length > 0)
			{
				weightedDelta = iWeightCurve.Evaluate(delta);
			}
			
			if (iField.FieldType.IsPrimitive)
			{
				object low = iField.GetValue(lowest);
				object high = iField.GetValue(highest);

				if (low.GetType().Name == "Single")
				{
					// This is a linear blend: low 10, high 20 and delta 0.25 give 12.5.
					float field = (float)low + ((float)high - (float)low)*weightedDelta;
					iField.SetValue(target, field);
				}
				else if (low.GetType().Name == "Int32")
				{
					// Ints blend in float and then round: low 1, high 4 and delta 0.4 give 2.2,
					// which is stored as 2. Other primitive types, such as bool or double, keep
					// lowest's value.
					int field = Mathf.RoundToInt((int)low + ((float)(int)high - (float)(int)low)*weightedDelta);
					iField.SetValue(target, field);
				}
			}
			else if (iField.FieldType.IsArray)
			{
				// An array of value-type elements such as float[] is not an object[], so these
				// casts yield null and the loop below skips it.
				object[] fieldArray = iField.GetValue(target) as object[];
				object[] lowArray = iField.GetValue(lowest) as object[];
				object[] highArray = iField.GetValue(highest) as object[];
				object[] weightArray = (weight != null && lookupTable.ContainsKey(iField)) ? lookupTable[iField].GetValue(weight) as object[] : null;

				// Iterates over the shorter of the target and weights arrays, or the whole target
				// array without weights; elements are blended with the plain delta and their own
				// weight entry.
				for (int i = 0; fieldArray != null && i < fieldArray.Length && (weightArray == null || i < weightArray.Length); i++)
				{
					AverageFields(fieldArray[i], lowArray[i], highArray[i], weightArray != null ? weightArray[i] : null, delta, ref lookupTable);
				}
			}
			else if (iField.FieldType.IsClass && iField.FieldType != typeof(string))
			{
				object target2     = iField.GetValue(target);
				object lowest2     = iField.GetValue(lowest);
				object highest2    = iField.GetValue(highest);
				
				object fieldWeight = null;
				if (weight != null && lookupTable.ContainsKey(iField))
				{
					fieldWeight = lookupTable[iField].GetValue(weight);
				}

				// Nested objects are blended in place, on target's cloned instance, only when the
				// object is present on all three sides.
				if (target2 != null && lowest2 != null && highest2 != null)
				{
					AverageFields(target2, lowest2, highest2, fieldWeight, delta, ref lookupTable);
				}
			}
		}
	}
	
	public static void RoundDown(ref float value, float rounding)
	{
		if (rounding == 0) { throw new System.DivideByZeroException(); }
		// Snaps to the step at or below: 7.3 with step 0.5 gives floor(14.6) * 0.5 = 7.0.
		value = Mathf.Floor(value / rounding) * rounding;
	}
	
	public static void RoundDown(ref int value, int rounding)
	{
		if (rounding == 0) { throw new System.DivideByZeroException(); }
		// Integer division truncates toward zero: 17 with step 5 gives 15, while -17 gives -15.
		value = (int)((value / rounding) * rounding);
	}
	
	public static void Round(ref float value, float rounding)
	{
    }
    public static void Round(ref int value, int rounding)
    {
    }
    public static void RoundUp(ref float value, float rounding)
    {
		if (rounding == 0) { throw new System.DivideByZeroException(); }
		value = Mathf.Ceil(value / rounding) * rounding;
    }
    
    public static void RoundUp(ref int value, int rounding)
    {
		if (rounding == 0) { throw new System.DivideByZeroException(); }
		// Divides in float so that ceil sees the fraction: 17 with step 5 gives 3.4, which ceils
		// to 4, so the result is 20.
		value = (int)Mathf.Ceil(value / (float)rounding) * rounding;
    }
    
	public static void Reweight(ref int value, float weight, int min, int max)
	{
		// Scales, rounds, then clamps: 7 with weight 1.2 gives 8.4, which rounds to 8 and is then
		// held within min and max.
		value = Mathf.Clamp(Mathf.RoundToInt(value*weight), min, max);
	}
	
	public static void Reweight(ref float value, float weight, float min, float max)
	{
		value = Mathf.Clamp(value*weight, min, max);
	}
}
