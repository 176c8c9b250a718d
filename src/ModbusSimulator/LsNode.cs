/*
 * Wraps either a rung stage or an output block for the editor canvas, together with its index.
 * IsStage tests only Stage for null, so a node with both fields set counts as a stage.
 */
using Newtonsoft.Json; // 序列化语法
using vJiGl01UUJfXfNWas3; // 字符串表

namespace zenrelin.ModbusSimulator
{
    #region LsNode
    // 画布节点:不是梯级就是右侧功能块,二者必居其一
    internal sealed class LsNode
    {
        public LsStage Stage; // 梯级(非空即梯级)
        public LsOutput Output; // 功能块(非空即功能块)
        /// <summary>
        /// Both indexes default to 0 and are not checked against Stage or Output here.
        /// </summary>
        public int StageIndex; // 梯级序号(第几级)
        public int OutputIndex; // 功能块序号(第几块)
        // 是不是梯级
        public bool IsStage { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return Stage != null; } } // 梯级
        // 默认
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsNode() { } // 默认

    } // LsNode 结束
    #endregion // LsNode
    } // 命名空间结束
