using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Couples a MinimumSlider and a MaximumSlider into one range control and stretches the fill image
/// between their handles.
/// </summary>
public class DualSliderController : MonoBehaviour {

    public MinimumSlider minSlider = null;
    public MaximumSlider maxSlider = null;
    public Image fill = null;
    public Transform minHandler = null;
    public Transform maxHandler = null;
    
    public float minValue = 0;
    public float maxValue = 0;

    public bool wholeNumbers = false;
    public bool autoInit = false;

    private float minGap = 0;

    void Start()
    {
        if(autoInit == true)
        {
            Initialize();
        }
    }

    /// <summary>
    /// Initialize links the two sliders and enables both; Update resizes the fill only while both
    /// are enabled.
    /// </summary>
    public void Initialize () {
        CalculateMinimunGap();

        minSlider.other = maxSlider;
        maxSlider.other = minSlider;
        maxSlider.wholeNumbers = minSlider.wholeNumbers = wholeNumbers;
        maxSlider.difference = minSlider.difference = minGap;
        // Each range is set before its value, so the value is not clamped to an old limit. The min
        // slider's value is assigned while the max slider still holds its previous value, so
        // MinimumSlider.Set checks against that old value.
        maxSlider.minValue = minSlider.minValue = minValue;
        minSlider.value = minValue;
        maxSlider.maxValue = minSlider.maxValue = maxValue;
        maxSlider.value = maxValue;
        minSlider.enabled = true;
        maxSlider.enabled = true;
	}

    private void Update()
    {
        if( minSlider.enabled == true &&
            maxSlider.enabled == true
        ) {
            // Fill width is the local distance between the handles, and its left edge follows the
            // min handle.
            float distance = Vector3.Distance(minHandler.localPosition, maxHandler.localPosition); 
            Vector2 s = fill.rectTransform.sizeDelta;
            s.x = (distance);
            fill.rectTransform.sizeDelta = s;
            Vector3 p = fill.transform.position;
            p.x = minHandler.position.x;
            fill.transform.position = p;
        }
    }

    private void CalculateMinimunGap()
    {
        float size1 = this.gameObject.GetComponent<RectTransform>().rect.width;
    	float size2 = minHandler.GetComponent<RectTransform>().rect.width;

        // The gap is always 0, so the handles may meet but never cross.
        minGap = 0;         
	}
}
