/*
 * Widens the spacing of a UI Text by moving mesh vertices. The text is split on '\n' into Line
 * ranges of six vertices per character. Every character after the first in its line moves right by
 * _textSpacing times its index in that line. Changed vertices go back into the VertexHelper's
 * four-per-character quad layout.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

[AddComponentMenu("UI/Effects/TextSpacing")]
public class TextSpacing : BaseMeshEffect
{
	public float _textSpacing=1;

	public override void ModifyMesh(VertexHelper vh)
	{
		if (!IsActive() || vh.currentVertCount == 0)
		{
			return;
		}
		Text text = GetComponent<Text>();
		if (text == null)
		{
			Debug.LogError("Missing Text component");//输出Error信息
			return;
		}

		List<UIVertex> verts = new List<UIVertex>();
		vh.GetUIVertexStream(verts);
		int currentVertCount = vh.currentIndexCount;

		//分割文本，计算每一行的范围
		string[] lines = text.text.Split('\n');
		Line[] lineTbls = new Line[lines.Length];
		for (int i = 0; i < lineTbls.Length; i++)
		{
			if (i == 0)
			{
				//因为每个字符都有6个顶点(2个三角面)，所以要乘以6
				//计算这个行字符数量加1作为这个行的顶点数量
				lineTbls[i] = new Line(0, lines[i].Length + 1);
			}
			else if (i > 0 && i < lineTbls.Length - 1)
			{
				//行尾有一个'\n'，所以要加上1
				//开始位置为上一行结束位置的下一个顶点
				lineTbls[i] = new Line(lineTbls[i - 1].EndVertexIndex + 1, lines[i].Length + 1);
			}
			else
			{
				//最后一行没有'\n'，所以不加1
				lineTbls[i] = new Line(lineTbls[i - 1].EndVertexIndex + 1, lines[i].Length);
			}
		}

        UIVertex vertex;
		for (int i = 0; i < lineTbls.Length; i++)
		{
			for (int j = lineTbls[i].StartVertexIndex + 6; j <= lineTbls[i].EndVertexIndex; j++)
			{

				if (j < 0 || j >= verts.Count)
				{
					continue;
				}
                
                //(j - lineTbls[i].StartVertexIndex) / 6 为该顶点所在字符在本行中的序号
				vertex = verts[j];
                vertex.position += new Vector3(_textSpacing * ((j - lineTbls[i].StartVertexIndex) / 6), 0,0);
				verts[j] = vertex;

				//重绘的部分
				if (j % 6 <= 2)
				{
					// Stream corners 0, 1, 2 and 4 map to quad corners 0 to 3. For example, j = 10
					// is character 1, corner 4, written to quad vertex 4 + 4 - 1 = 7. Corners 3
					// and 5 repeat other corners and are skipped.
					vh.SetUIVertex(vertex, (j / 6) * 4 + (j % 6));
				}
				if (j % 6 == 4)
				{
					vh.SetUIVertex(vertex, ((j / 6) * 4 + (j % 6)) - 1);
				}
			}
		}}
}
