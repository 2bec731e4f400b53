/*
 * Lower slider of a pair; it refuses any value above the partner slider's value minus the
 * difference, and a refused input leaves it unchanged.
 */
using UnityEngine.UI;  
using UnityEngine;
using UnityEngine.EventSystems;

public class MinimumSlider : Slider {

	public MaximumSlider other;
    public float difference;
 
    protected override void Set(float input, bool sendCallback)
    {
               
        float newInput = input;
 
        if (wholeNumbers)
        {
            newInput = Mathf.Round(newInput);
        }
 
        if (newInput > other.value - difference)
        {
            return;
        }
 
        base.Set(input, sendCallback);
    }
}
