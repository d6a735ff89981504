/*
 * Once at Start, sets the CanvasScaler to match width when the screen is narrower than 1920/1080,
 * and to match height otherwise. For example, 1024x768 gives 1.33 < 1.78, so matchWidthOrHeight
 * becomes 0.
 */
using UnityEngine;
using UnityEngine.UI;

public class CanvasScaleHandler : MonoBehaviour
{

	void Start ()
	{
		ScaleCanvas ();
	}

	void Update()
	{
	   
	}

	private void ScaleCanvas()
	{

		float defaultWidth=1920;
		float defaultHeigh=1080;
		float capturedHeight=0;
		float capturedWidth=0;
		float rateModify=0;
		capturedWidth = Screen.width;
		capturedHeight = Screen.height;

		float defaultRatio=defaultWidth/defaultHeigh;
		float capturedRatio =capturedWidth / capturedHeight;
		if(capturedRatio<defaultRatio)
		{
			rateModify = (defaultRatio/capturedRatio);
		}

		CanvasScaler canvasScaler=this.transform.GetComponent<CanvasScaler>();

		if (rateModify == 0) {
			canvasScaler.matchWidthOrHeight = 1;
		} else {
			canvasScaler.matchWidthOrHeight = 0;
		}

	}

}
