/// <summary>
/// 文本行数据模型
/// </summary>
public class Line
{
    /// <summary>
    /// Index of this line's first vertex in the mesh's vertex stream.
    /// </summary>
    private int _startVertexIndex;
    private int _endVertexIndex;
    private int _vertexCount;
    /// <summary>
    /// length counts characters, and each character takes six vertices.
    /// </summary>
    public Line(int startVertexIndex, int length)
    {
        _startVertexIndex = startVertexIndex;
        // The last vertex is inclusive: a start of 6 with 3 characters gives 6 + 18 - 1 = 23.
        _endVertexIndex = length * 6 - 1 + startVertexIndex;
        _vertexCount = length * 6;
    }
    /// <summary>
    /// 开始位置
    /// </summary>
    public int StartVertexIndex { get { return _startVertexIndex; } }
    /// <summary>
    /// 结束位置
    /// </summary>
    public int EndVertexIndex { get { return _endVertexIndex; } }
    /// <summary>
    /// 顶点个数：字符数量*2*3 
    /// </summary>
    public int VertexCount { get { return _vertexCount; } }
}
