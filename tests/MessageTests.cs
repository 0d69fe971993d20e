/*
 * Checks how workflow messages go to and from JSON through CommonCommand: enums travel as
 * lower-case wire strings, document size as a number, and wire values are mapped back to enum
 * members when read.
 */
using AppControl;
using WorkflowCommand.Message;
using Xunit;

namespace Tests
{
    public class MessageTests
    {
        [Fact]
        public void ListWorkflowsRequestCarriesSortOrderString()
        {
            var json = CommonCommand.SerializeToJson(new ListWorkflowsRequest { ModelName = "M", StartIndex = 2, Count = 5, SortOrder = SortOrder.ReverseAlphabetical });
            Assert.Contains("\"sort_order\":\"reverse_alphabetical\"", json);
            Assert.Equal(SortOrder.ReverseAlphabetical, CommonCommand.DeserializeFromJson<ListWorkflowsRequest>(json).SortOrder);
        }

        [Fact]
        public void ScanParameterAndFileTypeUseWireCodes()
        {
            var detail = new GetWorkflowDetailResponse
            {
                ID = "1",
                Parameter = new WorkflowParameter
                {
                    OutputFileType = FileType.TXT,
                    ScanParameter = new ScanParameter { DocumentSize = DocumentSize.ISO_A4, Duplex = Duplex.FLIP_ON_SHORT_EDGE, Color = ScanColorType.COLORTYPE_TRUE_GRAY }
                }
            };
            var json = CommonCommand.SerializeToJson(detail);
            // FileType.TXT is written as text rather than as its member name.
            Assert.Contains("\"output_file_type\":\"text\"", json);
            Assert.Contains("\"document_size\":18", json);
            Assert.Contains("\"duplex\":\"flip_on_short_edge\"", json);
            Assert.Contains("\"color\":\"gray\"", json);

            // The mapping is not one-to-one both ways: error_diffusion reads back as
            // COLORTYPE_GRAY, and document size 0 as AUTO.
            var gray = CommonCommand.DeserializeFromJson<ScanParameter>("{\"color\":\"error_diffusion\",\"document_size\":0,\"duplex\":\"simplex\"}");
            Assert.Equal(ScanColorType.COLORTYPE_GRAY, gray.Color);
            Assert.Equal(DocumentSize.AUTO, gray.DocumentSize);
        }

        [Fact]
        public void UnknownWireValueThrows()
        {
            // Deserialising an unknown colour succeeds; the exception comes only when Color is
            // read, so the property getter does the mapping.
            var parameter = CommonCommand.DeserializeFromJson<ScanParameter>("{\"color\":\"sepia\"}");
            Assert.Throws<System.InvalidProgramException>(() => parameter.Color);
        }
    }
}
