partial class UpdaterForm
{
    /// <summary>
    /// Обязательная переменная конструктора.
    /// </summary>
    private System.Windows.Forms.RichTextBox richTextBox_exceptions;
    private System.Windows.Forms.ProgressBar progressBar_internal;
    private System.Windows.Forms.ProgressBar progressBar_externer;
    private System.Windows.Forms.RichTextBox richTextBox1;        
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Освободить все используемые ресурсы.
    /// </summary>
    /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Код, автоматически созданный конструктором форм Windows

    /// <summary>
    /// Требуемый метод для поддержки конструктора — не изменяйте 
    /// содержимое этого метода с помощью редактора кода.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdaterForm));
        this.richTextBox_exceptions = new System.Windows.Forms.RichTextBox();
        this.progressBar_internal = new System.Windows.Forms.ProgressBar();
        this.progressBar_externer = new System.Windows.Forms.ProgressBar();
        this.richTextBox1 = new System.Windows.Forms.RichTextBox();
        this.SuspendLayout();
        // 
        // richTextBox_exceptions
        // 
        this.richTextBox_exceptions.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.richTextBox_exceptions.Location = new System.Drawing.Point(12, 54);
        this.richTextBox_exceptions.Name = "richTextBox_exceptions";
        this.richTextBox_exceptions.ReadOnly = true;
        this.richTextBox_exceptions.Size = new System.Drawing.Size(481, 334);
        this.richTextBox_exceptions.TabIndex = 0;
        this.richTextBox_exceptions.Text = "";
        // 
        // progressBar_internal
        // 
        this.progressBar_internal.BackColor = System.Drawing.Color.White;
        this.progressBar_internal.Location = new System.Drawing.Point(12, 12);
        this.progressBar_internal.Name = "progressBar_internal";
        this.progressBar_internal.Size = new System.Drawing.Size(479, 10);
        this.progressBar_internal.Step = 1;
        this.progressBar_internal.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        this.progressBar_internal.TabIndex = 11;
        // 
        // progressBar_externer
        // 
        this.progressBar_externer.Location = new System.Drawing.Point(12, 32);
        this.progressBar_externer.Name = "progressBar_externer";
        this.progressBar_externer.Size = new System.Drawing.Size(479, 10);
        this.progressBar_externer.Step = 1;
        this.progressBar_externer.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        this.progressBar_externer.TabIndex = 9;
        // 
        // richTextBox1
        // 
        this.richTextBox1.Location = new System.Drawing.Point(175, 101);
        this.richTextBox1.Name = "richTextBox1";
        this.richTextBox1.Size = new System.Drawing.Size(125, 103);
        this.richTextBox1.TabIndex = 12;
        this.richTextBox1.Text = "";
        this.richTextBox1.Visible = false;
        // 
        // UpdaterForm
        // 
        this.Appearance.BackColor = System.Drawing.Color.White;
        this.Appearance.Options.UseBackColor = true;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(503, 400);
        this.Controls.Add(this.richTextBox1);
        this.Controls.Add(this.progressBar_internal);
        this.Controls.Add(this.progressBar_externer);
        this.Controls.Add(this.richTextBox_exceptions);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.MaximizeBox = false;
        this.Name = "Form_updater";
        this.Text = "Updater";
        this.Load += new System.EventHandler(this.Form_updater_Load);
        this.Shown += new System.EventHandler(this.Form_updater_Shown);
        this.ResumeLayout(false);

    }

    #endregion
}
