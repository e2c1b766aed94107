namespace CadTools {
    
    [BuildTier(1)]
    [Tag(0)]
    public sealed class RowBuffer {
        
        public string GetText() {
            return text;
        }
        
        public void SetText(string value) {
            text = value;
        }
        
        public System.Collections.Generic.List<string[]> GetRows() {
            return rows;
        }
        
        public void SetRows(System.Collections.Generic.List<string[]> value) {
            rows = value;
        }
        
        private string text = Resources.ResourceStrings.kj();
        
        private System.Collections.Generic.List<string[]> rows = new System.Collections.Generic.List<string[]>();
    }
}
